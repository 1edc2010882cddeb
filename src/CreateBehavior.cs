using ActOutlookAddIn.Commands;
using ActOutlookAddIn.Services;
using Act.WebAPI;
using Microsoft.Office.Interop.Outlook;

namespace ActOutlookAddIn
{
    /// <summary>
    /// Numeric values are fixed, since preferences hold these options as integers; Invalid (-1) is
    /// outside the valid range.
    /// </summary>
    public enum HistoryEmailRecordingOption : int
    {
        Invalid = -1,
        None = 0,                       // no email is recorded at all
        DateTimeSubject = 1,
        DateTimeSubjectMessage = 2,
        EmailAsAttachment = 3
    }

    /// <summary>
    /// Chooses which recipients of a mail get the history record; -1 means not set.
    /// </summary>
    public enum HistoryContactsOption : int
    {
        Invalid = -1,
        From = 0,                       // only send history to creator of email
        To = 1,                         // send history to all 'To' contacts
        CarbonCopy = 2,                 // send history to all 'CC' contacts
        All = 3                         // send history to all 'To' and 'CC' contacts
    }

    /// <summary>
    /// Outcome of trying to create an activity from an Outlook item.
    /// </summary>
    public enum CreateStatus : int
    {
        Create = 0,
        NotCreated = 1,
        NoMatches = 2
    }

    // Summary:
    //     Indicates when to show the appointment dialog and edit the appointment, also
    //     indicates the edit visibility and availability
    public enum AppointmentEditCreateOption : int
    {
        None = 0,                           // automatic edit of appointment without send/save/discard
        AutoCreate = 1,                     // automatic edit of appointment with send/save/discard
        EditAndCreate = 2                   // allow user to edit appointment with send/save/discard

    }
}
