/*
 * Reads the current Act user's Outlook email preferences from the database's preference dictionary
 * and converts them to bools, enums and a date. Key properties build the dictionary keys, most of
 * them prefixed with the upper-cased current user id. Each typed property passes its key to one of
 * the As* converters. Every access looks the key up again, except for the initial setup date,
 * which is held in a static field shared by all instances. Most converters catch failures and fall
 * back to defaults.
 */
using Act.WebAPI;
using ActOutlookAddIn.Services;
using System;

namespace ActOutlookAddIn
{
    public class OptionsWrapper
    {
        /// <summary>
        /// Shared by all instances, and MaxValue means not yet read. Once a parse has been
        /// attempted the value is no longer MaxValue, because a failed DateTime.TryParse leaves
        /// MinValue, so later calls return the cached value without reading again.
        /// </summary>
        private static DateTime _prefsInitialDate = DateTime.MaxValue;
        /// <summary>
        /// Resolved when the type is first initialised, so the log service must be registered in
        /// ServiceContainer before any OptionsWrapper is used.
        /// </summary>
        private static ILogSupport _log = ServiceContainer.Current.Get<ILogSupport>();
        private ActDatabase _database;

        public OptionsWrapper(ActDatabase database)
        {
            _database = database;
        }

        /// <summary>
        /// Upper-cases the id so keys are built the same way each time, e.g. id "ab12" gives
        /// "AB12_EMAIL/ACTEMAIL/HISTORYOPTION"; with no user it returns empty and the keys start
        /// with a bare underscore.
        /// </summary>
        string CurrentUserId
        {
            get
            {
                string id = _database.Users?.CurrentUserInfo?.Id;

                if (!String.IsNullOrEmpty(id)) { return id.ToUpper(); }

                _log.LogDebug($"CurrentUserId Accessed while null or empty.");
                return String.Empty;
            }
        }

        /// <summary>
        /// Each per-user key joins the id with a path-like suffix, so the same suffix under a
        /// different user id is a separate preference.
        /// </summary>
        public string HistoryOptionKey
        {
            get
            {
                return string.Format("{0}_EMAIL/ACTEMAIL/HISTORYOPTION", CurrentUserId);
            }
        }
        public string SentHistoryIsPrivateKey
        {
            get
            {
                return String.Format("{0}_EMAIL/ACTEMAIL/HISTORYPRIVATE", CurrentUserId);
            }
        }
        /// <summary>
        /// The two admin attachment keys and AttachUserEmailsKey are global and not prefixed with
        /// the user id.
        /// </summary>
        public string AllowUserAttachmentsKey
        {
            get
            {
                return "ALLOW_USER_EMAIL_ATTACHMENTS";
            }
        }
        public string AllowEmailAttachmentKey
        {
            get
            {
                return "ALLOW_EMAIL_ATTACHMENTS";
            }
        }
        public string SentHistoryExcludeMyRecordKey
        {
            get
            {
                return String.Format("{0}_EMAIL/ACTEMAIL/HISTORYSENDEXCLUDEMYRECORD", CurrentUserId);
            }
        }
        public string HistoryIncomingOptionKey
        {
            get
            {
                return string.Format("{0}_EMAIL/ACTEMAIL/HISTORYINCOMINGOPTION", CurrentUserId);
            }
        }
        public string HistoryRecievedPrivateKey
        {
            get
            {
                return String.Format("{0}_EMAIL/ACTEMAIL/HISTORYRECEIVEPRIVATE", CurrentUserId);
            }
        }

        public string InitialOutlookSetupKey
        {
            get
            {
                return string.Format("{0}_EMAIL/ACTEMAIL/INITIALOUTLOOKSETUPDATE", CurrentUserId);
            }
        }
        public string HistoryAttachOptionKey
        {
            get
            {
                return string.Format("{0}_EMAIL/ACTEMAIL/HISTORYATTACHOPTION", CurrentUserId);
            }
        }
        public string HistoryAttachPrivateKey
        {
            get
            {
                return String.Format("{0}_EMAIL/ACTEMAIL/HISTORYATTACHPRIVATE", CurrentUserId);
            }
        }
        public string HistoryAttachContactTypeKey
        {
            get
            {
                return String.Format("{0}_EMAIL/ACTEMAIL/HISTORYATTACHCONTACTTYPE", CurrentUserId);
            }
        }
        public string HistoryCreateContactsKey
        {
            get
            {
                return String.Format("{0}_EMAIL/ACTEMAIL/HISTORYATTACHCREATECONTACTS", CurrentUserId);
            }
        }
        public string HistoryAttachMyRecordKey
        {
            get
            {
                return String.Format("{0}_EMAIL/ACTEMAIL/HISTORYATTACHADDMYRECORD", CurrentUserId);
            }
        }
        public string InvitationCreateActivityKey
        {
            get
            {
                return String.Format("{0}_EMAIL/ACTEMAIL/INVITATIONCREATEACTIVITY", CurrentUserId);
            }
        }
        public string NotifyUnmatchedContactsKey
        {
            get
            {
                return String.Format("{0}_EMAIL/ACTEMAIL/HISTORYNOTIFYOFUNMATCHEDCONTACTS", CurrentUserId);
            }
        }
        public string AttachUserEmailsKey
        {
            get
            {
                return "GENERAL/CREATEHISTORY";
            }
        }

        public bool AllowUserToUserHistoryAttachments {
            get
            {
                return AsBool(AttachUserEmailsKey);
            }
        }

        public bool AdminAllowAttachUsers
        {
            get
            {
                return AsBool(AllowUserAttachmentsKey);
            }
        }

        public bool AdminAllowEmailAttachments
        {
            get
            {
                return AsBool(AllowEmailAttachmentKey);
            }
        }

        /// <summary>
        /// Reads the invitation key; AsActivityRecordOptions supplies the value used when the key
        /// is missing.
        /// </summary>
        public AppointmentEditCreateOption AppointmentEditCreateOptions
        {
            get
            {
                return AsActivityRecordOptions(InvitationCreateActivityKey);
            }
        }

        public HistoryEmailRecordingOption SentHistoryType
        {
            get
            {
                return AsHistoryEmailRecordingOption(HistoryOptionKey);
            }
        }
        public bool SentHistoryIsPrivate
        {
            get
            {
                return AsBool(SentHistoryIsPrivateKey);
            }
        }
        public bool SentExcludeMyRecord
        {
            get
            {
                return AsBool(SentHistoryExcludeMyRecordKey);
            }
        }
        public HistoryEmailRecordingOption ReceivedEmailHistoryType
        {
            get
            {
                return AsHistoryEmailRecordingOption(HistoryIncomingOptionKey);
            }
        }
        public bool ReceivedHistoryIsPrivate
        {
            get
            {
                return AsBool(HistoryRecievedPrivateKey);
            }
        }
        /// <summary>
        /// Goes through the cached date reader, so after the first read of an existing key this
        /// keeps returning that value, even if the stored preference or the current user changes
        /// later.
        /// </summary>
        public DateTime InitialPrefSetupdate
        {
            get
            {
                return AsHistoryPrefsInitalDate(InitialOutlookSetupKey);
            }
        }
        public HistoryEmailRecordingOption HistoryType
        {
            get
            {
                return AsHistoryEmailRecordingOption(HistoryAttachOptionKey);
            }
        }
        public bool HistoryAttachIsPrivate
        {
            get
            {
                return AsBool(HistoryAttachPrivateKey);
            }
        }
        public HistoryContactsOption ContactsToBeAttachedType
        {
            get
            {
                return AsHistoryContactsOption(HistoryAttachContactTypeKey);
            }
        }
        public bool CreateMissingContacts
        {
            get
            {
                return AsBool(HistoryCreateContactsKey);
            }
        }
        public bool ExcludeMyRecordForContacts
        {
            get
            {
                return AsBool(HistoryAttachMyRecordKey);
            }
        }
        public bool NotifyNonExistingContacts
        {
            get
            {
                return AsBool(NotifyUnmatchedContactsKey);
            }
        }

        /// <summary>
        /// Returns MaxValue while the setup key is absent. Any exception from the lookup or the
        /// parse is logged, and the cached value is returned.
        /// </summary>
        private DateTime AsHistoryPrefsInitalDate(string optionKey)
        {
            IPreferenceService prefs = _database.Preferences;
            _log.LogDebug($"AsHistoryPrefsInitalDate * {optionKey}");
            try
            {
                if (_prefsInitialDate == DateTime.MaxValue && prefs.Preferences.ContainsKey(InitialOutlookSetupKey))
                {
                    // TryParse writes its out argument even on failure, so an unparsable value
                    // caches MinValue and later calls do not retry.
                    DateTime.TryParse(prefs.Preferences[optionKey].Value.ToString(), out _prefsInitialDate);
                }
            }
            catch (Exception ex)
            {
                _log.LogDebug($"AsHistoryPrefsInitalDate * failed {ex.Message}");
            }
            return _prefsInitialDate;
        }

        /// <summary>
        /// Has no try/catch, so a failure while reading preferences propagates to the caller,
        /// unlike the other converters.
        /// </summary>
        private AppointmentEditCreateOption AsActivityRecordOptions(string optionKey)
        {
            _log.BeginMethod("HistoryRecordingOptions", "AsActivityRecordOptions");
            IPreferenceService prefs = _database.Preferences;

            AppointmentEditCreateOption result = AppointmentEditCreateOption.EditAndCreate;
            // With no stored value AutoCreate is parsed.
            string recOption = AppointmentEditCreateOption.AutoCreate.ToString();
            if (prefs.Preferences.ContainsKey(optionKey))
            {
                recOption = prefs.Preferences[optionKey].Value.ToString();
            }
            // Case-insensitive, and numeric text also parses, e.g. "2" gives the member with value
            // 2. TryParse always assigns result, so an unrecognised stored value yields the enum's
            // zero value and not the EditAndCreate initialiser.
            Enum.TryParse(recOption, true, out result);
            _log.EndMethod("HistoryRecordingOptions", "AsActivityRecordOptions");
            return result;
        }

        private HistoryEmailRecordingOption AsHistoryEmailRecordingOption(string optionKey)
        {
            var prefs = _database.Preferences;
            _log.LogDebug($"AsHistoryEmailRecordingOption * {optionKey}");
            HistoryEmailRecordingOption result = HistoryEmailRecordingOption.Invalid;
            try
            {
                // A missing key leaves this empty, and parsing an empty string fails, so TryParse
                // then assigns default(HistoryEmailRecordingOption) and overwrites the initial
                // value.
                string recOption = String.Empty;
                if (prefs.Preferences.ContainsKey(optionKey))
                {
                    recOption = prefs.Preferences[optionKey].Value.ToString();
                }

                Enum.TryParse(recOption, true, out result);
                _log.LogDebug($"AsHistoryEmailRecordingOption * result {result.ToString()}");
            }
            catch (Exception exc)
            {
                _log.LogDebug($"AsHistoryEmailRecordingOption * failed {exc.Message}");
            }

            return result;
        }

        private HistoryContactsOption AsHistoryContactsOption(string optionKey)
        {
            var prefs = _database.Preferences;
            _log.LogDebug($"AsHistoryContactsOption * {optionKey}");
            HistoryContactsOption result = HistoryContactsOption.From;
            try
            {
                // TryParse runs only when the key exists, so From survives a missing key; an
                // unparsable stored value still overwrites it with the enum's zero value.
                if (prefs.Preferences.ContainsKey(optionKey))
                {
                    var recOption = prefs.Preferences[optionKey].Value.ToString();
                    Enum.TryParse(recOption, true, out result);
                }
                _log.LogDebug($"AsHistoryContactsOption * result {result.ToString()}");
            }
            catch (Exception exc)
            {
                _log.LogDebug($"AsHistoryContactsOption * failed {exc.Message}");
            }

            return result;
        }

        /// <summary>
        /// True only when the stored text is "true" in any casing; "1" or "yes" give false. A
        /// missing key, or a null Value that makes ToString throw, also gives false.
        /// </summary>
        private bool AsBool(string optionKey)
        {
            _log.LogDebug($"AsBool * {optionKey}");
            var prefs = _database.Preferences;
            bool result = false;
            try
            {
                if (prefs.Preferences.ContainsKey(optionKey))
                {
                    var recOption = prefs.Preferences[optionKey].Value.ToString();
                    result = recOption.ToUpper() == "TRUE";
                }
                _log.LogDebug($"AsBool * result {result.ToString().ToUpper()}");

            }
            catch (Exception exc)
            {
                _log.LogDebug($"AsBool * failed {exc.Message}");
            }

            return result;
        }

    }
}
