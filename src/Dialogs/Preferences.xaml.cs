/*
 * Shows the email history and meeting-acceptance preferences in a two-tab WPF dialog and collects
 * what the user altered. On construction it reads the primary preferences, binds each combo box to
 * a lookup list with the stored value as the selected position, sets the check boxes and localizes
 * every caption. When OK is pressed it reads the preferences again and hands each control's
 * current value and the stored value, under that preference's key, to ChangedPreferences. It then
 * closes with a true result for the caller to read ChangedPreferences. Exceptions during setup or
 * collection are logged and swallowed.
 */
using Act.WebAPI;
using ActOutlookAddIn.Properties;
using ActOutlookAddIn.Services;
using System;
using System.Collections;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;

namespace ActOutlookAddIn.Dialogs
{
    /// <summary>
    /// Edits the automatic and quick attach history preferences
    /// </summary>
    public partial class Preferences : Window
    {
        /// <summary>
        /// Fetched from the service container in the constructor and used by each step to log
        /// entry, exit and caught exceptions.
        /// </summary>
        private ILogSupport _log;

        public bool? ShowDialog(bool doInterop)
        {
            var interopHelper = new WindowInteropHelper(this) { Owner = Process.GetCurrentProcess().MainWindowHandle };
            return base.ShowDialog();
        }
        /// <summary>
        /// Created once with the dialog and, in this class, filled only by SetChangedPreferences;
        /// Cancel leaves it untouched.
        /// </summary>
        public SystemPreferenceList ChangedPreferences { get; } = new SystemPreferenceList();

        public Preferences()
        {
            // Any exception while building the window is logged and swallowed, so the constructor
            // can return a window whose controls are only partly set up.
            try
            {
                _log = ServiceContainer.Current.Get<ILogSupport>();
                _log.LogDebug(">>Preferences");
                InitializeComponent();
                InitializeStrings();
                _log.LogDebug("<<Preferences");
            }
            catch (Exception ex)
            {
                _log.LogDebug($"Preferences * !!! Exception: {ex.Message}");
            }
        }

        void InitializeStrings()
        {
            try
            {
                _log.LogDebug(">>InitializeStrings");
                _log.LogDebug(@"Bind control data sources for ComboBoxes");
                // Each combo's selected index is the stored preference cast to int, so the right
                // entry is picked only when every option's position in its lookup list equals its
                // numeric value.
                var preferences = HistoryRecordingOptions.GetPrimaryPreferences();
                BuildCombo(cmbAASentHistoryType, new HistoryRecordingLookup(), (int)preferences.SentHistoryType);
                BuildCombo(cmbAARcvdHistoryType, new HistoryRecordingLookup(), (int)preferences.ReceivedEmailHistoryType);
                BuildCombo(cmbQAHistoryType, new HistoryRecordingLookup(), (int)preferences.HistoryType);
                BuildCombo(cmbQAContactsToBeAttached, new HistoryContactOptions(), (int)preferences.ContactsToBeAttachedType);
                BuildCombo(cmbAcceptedMeeting, new ActivityRecordingOptions(), (int)preferences.AppointmentEditCreateOptions);
                // The contacts-to-attach combo falls back to its first option when nothing is
                // selected (index -1); the other combos get no such fallback.
                if (cmbQAContactsToBeAttached.SelectedIndex == -1) cmbQAContactsToBeAttached.SelectedIndex = 0;

                _log.LogDebug(@"Non-bound controls");
                // Check boxes are set straight from the stored values rather than through binding,
                // and SetChangedPreferences reads them back the same way.
                chkAASentHistoryIsPrivate.IsChecked = preferences.SentHistoryIsPrivate;
                chkAASentExcludeMyRecord.IsChecked = preferences.SentExcludeMyRecord;
                chkAARcvdHistoryIsPrivate.IsChecked = preferences.ReceivedHistoryIsPrivate;
                chkQAHistoryIsPrivate.IsChecked = preferences.HistoryAttachIsPrivate;
                chkAutoNotifyNonExisting.IsChecked = preferences.NotifyNonExistingContacts;
                chkQACreateMissingContacts.IsChecked = preferences.CreateMissingContacts;
                chkQAExcludeMyRecordForContacts.IsChecked = preferences.ExcludeMyRecordForContacts;

                // Both exclude-my-record boxes share one caption string, and the three private
                // boxes share another.
                lblTitle.Content = Properties.Resources.Preferences_lblTitle;
                tabAutoAttach.Header = Properties.Resources.Preferences_tabAutoAttach;
                txtAAGuideText.Text = Properties.Resources.Preferences_txtAAGuideText;
                lblAASentHistoryType.Text = Properties.Resources.Preferences_lblAASentHistoryType;
                chkAASentHistoryIsPrivate.Content = Properties.Resources.Preferences_Private;
                chkAASentExcludeMyRecord.Content = Properties.Resources.Preference_ExcludeMyRecord;
                chkAutoNotifyNonExisting.Content = Properties.Resources.Preference_NotifyMissing;
                chkQACreateMissingContacts.Content = Properties.Resources.Preferences_chkQACreateMissingContacts;
                chkQAExcludeMyRecordForContacts.Content = Properties.Resources.Preference_ExcludeMyRecord;
                chkAARcvdHistoryIsPrivate.Content = Properties.Resources.Preferences_Private;
                chkQAHistoryIsPrivate.Content = Properties.Resources.Preferences_Private;
                lblAARcvdHistoryType.Text = Properties.Resources.Preferences_lblAARcvdHistoryType;
                tabQuickAttach.Header = Properties.Resources.Preferences_tabQuickAttach;
                txtQAHistoryGuideText.Text = Properties.Resources.Preferences_txtQAHistoryGuideText;
                lblQAHistoryType.Content = Properties.Resources.Preferences_lblQAHistoryType;
                txtQAContactGuideText.Text = Properties.Resources.Preferences_txtQAContactGuideText;
                lblQAContactsToBeAttached.Content = Properties.Resources.Preferences_lblQAContactsToBeAttached;
                btnOK.Content = Properties.Resources.Preferences_btnOK;
                btnCancel.Content = Properties.Resources.AttachContacts_btnCancel;

                txtRecordAccept.Text = Properties.Resources.Preferences_txtRecordAccept_Text;
                lblAutoAddActivityAction.Text = Properties.Resources.Preferences_lblAutoAddActivityAction_Text;
                _log.LogDebug("<<InitializeStrings");
            }
            catch (Exception ex)
            {
                // The message, stack trace and the inner exception's message and trace are all
                // logged. The dialog still opens with whatever was set before the failure.
                _log.LogDebug($"InitializeStrings * !!! Exception: {ex.Message}");
                _log.LogDebug($"InitializeStrings * !!! Exception: {ex.StackTrace}");
                _log.LogDebug($"InitializeStrings * !!! InnerException: {ex.InnerException?.Message}");
                _log.LogDebug($"InitializeStrings * !!! InnerException: {ex.InnerException?.StackTrace}");
            }
        }

        /// <summary>
        /// Binds the specified combo box to display and value contextual binding
        /// </summary>
        /// <param name="combo"></param>
        /// <param name="list"></param>
        /// <param name="selectedIndex"></param>
        private void BuildCombo(ComboBox combo, IEnumerable list, int selectedIndex)
        {
            // Bind the combobox to the List steelecion
            combo.ItemsSource = list;
            // Bound items must expose DisplayText for the shown text and Id as the selected value.
            combo.DisplayMemberPath = "DisplayText";
            combo.SelectedValuePath = "Id";
            // Assigned after ItemsSource so the index refers to the newly bound list.
            combo.SelectedIndex = selectedIndex;
        }

        #region register Event Handlers

        private void emailPreferencesTabCtrl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Reads the current item of the tab control's item view, not the event's added or
            // removed items.
            var selectedTab = (TabItem)((TabControl)sender)?.Items?.CurrentItem;
            // For either known tab the routed event is marked handled so it bubbles no further;
            // any other name, or a null tab, leaves it untouched.
            switch (selectedTab?.Name)
            {
                case "tabAutoAttach":
                    e.Handled = true;
                    break;
                case "tabQuickAttach":
                    e.Handled = true;
                    break;
            }
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            // Preferences are collected before DialogResult is set, since setting it closes the
            // modal window and the caller reads ChangedPreferences once ShowDialog returns.
            SetChangedPreferences();
            DialogResult = true;
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        internal void SetChangedPreferences()
        {
            try
            {
                // The preferences are read again rather than reused from setup, so each stored
                // value compared is the one current when OK is pressed.
                var preferences = HistoryRecordingOptions.GetPrimaryPreferences();
                _log.LogDebug(">>SetChangedPreferences");
                // Check for any data that always needs to be written to track that this has beeen setup
                if (preferences.InitialPrefSetupdate == DateTime.MaxValue)
                {
                    _log.LogDebug(@"SetChangedPreferences - Set InitialSetupDate date " + DateTime.Now.ToString());
                    ChangedPreferences.AddIfChanged(preferences.InitialOutlookSetupKey, DateTime.Now, DateTime.Now.AddMinutes(-1));
                }
                // Combo choices are compared as strings: the selected option's Id against the
                // stored enum value's ToString text.
                ChangedPreferences.AddIfChanged(preferences.HistoryOptionKey,
                                             SafeKey(cmbAASentHistoryType),
                                             preferences.SentHistoryType.ToString());
                // Check-box choices are compared as plain booleans against the stored flags.
                ChangedPreferences.AddIfChanged(preferences.SentHistoryIsPrivateKey,
                                             Checked(chkAASentHistoryIsPrivate),
                                             preferences.SentHistoryIsPrivate);
                ChangedPreferences.AddIfChanged(preferences.SentHistoryExcludeMyRecordKey,
                                             Checked(chkAASentExcludeMyRecord),
                                             preferences.SentExcludeMyRecord);
                ChangedPreferences.AddIfChanged(preferences.HistoryIncomingOptionKey,
                                             SafeKey(cmbAARcvdHistoryType),
                                             preferences.ReceivedEmailHistoryType.ToString());
                ChangedPreferences.AddIfChanged(preferences.HistoryRecievedPrivateKey,
                                             Checked(chkAARcvdHistoryIsPrivate),
                                             preferences.ReceivedHistoryIsPrivate);
                ChangedPreferences.AddIfChanged(preferences.HistoryAttachOptionKey,
                                             SafeKey(cmbQAHistoryType),
                                             preferences.HistoryType.ToString());
                ChangedPreferences.AddIfChanged(preferences.HistoryAttachPrivateKey,
                                             Checked(chkQAHistoryIsPrivate),
                                             preferences.HistoryAttachIsPrivate);
                ChangedPreferences.AddIfChanged(preferences.HistoryAttachContactTypeKey,
                                             SafeKey(cmbQAContactsToBeAttached),
                                             preferences.ContactsToBeAttachedType.ToString());
                ChangedPreferences.AddIfChanged(preferences.HistoryCreateContactsKey,
                                             Checked(chkQACreateMissingContacts),
                                             preferences.CreateMissingContacts);
                ChangedPreferences.AddIfChanged(preferences.HistoryAttachMyRecordKey,
                                             Checked(chkQAExcludeMyRecordForContacts),
                                             preferences.ExcludeMyRecordForContacts);
                ChangedPreferences.AddIfChanged(preferences.NotifyUnmatchedContactsKey,
                                         Checked(chkAutoNotifyNonExisting),
                                         preferences.NotifyNonExistingContacts);
                // The meeting-acceptance combo is bound to ActivityRecordingOptions, not the
                // history lookup, but is compared the same way.
                ChangedPreferences.AddIfChanged(preferences.InvitationCreateActivityKey,
                                         SafeKey(cmbAcceptedMeeting),
                                         preferences.AppointmentEditCreateOptions.ToString());
                _log.LogDebug("<<SetChangedPreferences");
            }
            catch (Exception ex)
            {
                // A failure stops collection partway: entries added before it stay in
                // ChangedPreferences, and OK still closes with a true result.
                _log.LogDebug($"SetChangedPreferences * !!! Exception: {ex.Message}");
            }

        }

        /// <summary>
        /// The cast requires every bound item to be a LookupOption. No selection yields an empty
        /// string instead of an Id.
        /// </summary>
        static string SafeKey(ComboBox cbo)
        {
            var selected = cbo.SelectedItem;
            return selected == null ? string.Empty : ((LookupOption)selected).Id;
        }

        static bool Checked(CheckBox checkBox)
        {
            // A null IsChecked, the indeterminate state, counts as false.
            return checkBox.IsChecked.GetValueOrDefault();
        }

        #endregion
    }
}
