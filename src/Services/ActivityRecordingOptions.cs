/*
 * Builds the fixed list of three lookup options for recording appointments as activities: None,
 * AutoCreate and EditAndCreate, in that order. Each option is keyed by its enum name and labelled
 * with a localized resource string.
 */
using System.Collections.Generic;
using ActOutlookAddIn.Properties;

namespace ActOutlookAddIn.Services
{
    public class ActivityRecordingOptions : List<LookupOption>
    {
        public ActivityRecordingOptions()

        {
            Add(new LookupOption(AppointmentEditCreateOption.None.ToString(), Resources.Preferences_None_ISPA));
            Add(new LookupOption(AppointmentEditCreateOption.AutoCreate.ToString(),
                Resources.AppointmentEditCreateOption_AutoCreate));
            Add(new LookupOption(AppointmentEditCreateOption.EditAndCreate.ToString(),
                Resources.AppointmentEditCreateOptions_EditAndCreate));
        }
    }
}
