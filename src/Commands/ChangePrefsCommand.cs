/*
 * Shows the preferences dialog and writes the edited preferences to the primary Act database.
 * Execute shows the dialog on its own dispatcher and sends the changed set through SetPreferences.
 * GetSummaryMessage turns the per-category result into messages. If any message results, recording
 * options are reapplied and a notification is shown. Every exception is logged and swallowed, so
 * nothing leaves the command.
 */
using ActOutlookAddIn.Dialogs;
using ActOutlookAddIn.Services;
using Act.WebAPI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;

namespace ActOutlookAddIn.Commands
{
    public class ChangePrefsCommand : ICommand
    {
        public event EventHandler CanExecuteChanged;

        /// <summary>
        /// True only when the active database is also the primary one; Execute itself always reads
        /// PrimaryDatabase, never ActiveDatabase.
        /// </summary>
        public bool CanExecute(object parameter)
        {
            var service = ServiceContainer.Current.Get<IActDatabaseService>();
            return service.ActiveDatabase.IsPrimary;
        }

        /// <summary>
        /// Being async void, nothing awaits this method, so the outer catch is what keeps
        /// exceptions from escaping to the caller's synchronization context.
        /// </summary>
        public async void Execute(object parameter)
        {
            var log = ServiceContainer.Current.Get<ILogSupport>();
            ActDatabase primaryServer = ServiceContainer.Current.Get<IActDatabaseService>().PrimaryDatabase;
            var preferenceDialog = new Preferences();

            log.LogDebug("ChangePreferences_Click * Dialog created");

            try
            {
                // Stays false if ShowDialog throws, so a dialog that fails is handled like a
                // cancelled one.
                bool? dialogResult = false;
                log.LogDebug("ChangePreferences_Click * -> BeginInvoke");
                // Awaiting the operation's Task holds the rest of Execute until the modal dialog
                // has closed and dialogResult has been set.
                await preferenceDialog.Dispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        log.LogDebug("ChangePreferences_Click * BeginInvoke * ShowDialog");
                        dialogResult = preferenceDialog.ShowDialog(true);
                    }
                    catch (Exception exception)
                    {
                        log.LogDebug($"ChangePreferences_Click * BeginInvoke * !!! Exception {exception.Message}");
                    }
                })).Task;

                log.LogDebug("ChangePreferences_Click * <- BeginInvoke");
                if (dialogResult.GetValueOrDefault())
                {
                    log.LogDebug($"ChangePreferences_Click * changes {String.Join( ", ", preferenceDialog.ChangedPreferences.Select(p => p.Key))}");
                    List<string> changeSummaryMessages = new List<string>();

                    if( preferenceDialog.ChangedPreferences.Any())
                    {
                        var preferenceService = primaryServer.Preferences;
                        var changeSummary = await preferenceService.SetPreferences( preferenceDialog.ChangedPreferences);

                        // A category adds one message whenever its key is present, even with an
                        // empty list (then it reads NONE). So a result holding only FAILED still
                        // makes the list non-empty and triggers the block below.
                        GetSummaryMessage("EDITED", "Edited:", changeSummary, changeSummaryMessages);
                        GetSummaryMessage("ADDED", "Added:", changeSummary, changeSummaryMessages);
                        GetSummaryMessage("FAILED", "Failed:", changeSummary, changeSummaryMessages);

                        if( changeSummaryMessages.Any())
                        {
                            primaryServer.Preferences.SetRecordingOptions();
                            await preferenceDialog.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                // callout show new prefs
                                ServiceContainer.Notifications.ShowNotification("Save Preferences", Properties.Resources.ActRibbon_PrefsSaved);
                            }));
                        }
                    }
                    else
                    {
                        log.LogDebug("ChangePreferences_Click * Preferences NOT changed");
                    }
                }
            }
            catch (Exception e)
            {
                log.LogDebug($"ChangePreferences_Click * !!! Exception {e.Message}");
            }
            log.LogDebug("<<ChangePreferences_Click");
        }

        /// <summary>
        /// A missing category adds nothing. Otherwise it adds the prefix, then the keys joined by
        /// newline-tab, or NONE for an empty list. For example, EDITED holding keys A and B gives
        /// the prefix, then A, a newline, a tab and B.
        /// </summary>
        private void GetSummaryMessage(string category, string messagePrefix, Dictionary<string, SystemPreferenceList> changeSummary, List<string> changeSummaryMessages)
        {
            if (!changeSummary.TryGetValue(category, out var preferences))
                return;

            var preferenceKeys = preferences.Any() ? String.Join("\n\t", preferences.Select(kv => kv.Key)) : "NONE";
            changeSummaryMessages.Add($"{messagePrefix}:\t{preferenceKeys}");
        }
    }
}
