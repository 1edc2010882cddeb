/*
 * Binds a ribbon drop-down to the Act databases and keeps the ribbon in step with the active one.
 * Construction fills the list with one item per database, each tagged with its ActDatabase, and
 * preselects the primary. A user selection activates that database by name. The service's
 * ActiveDatabaseChanged event then enables the ribbon by connection state and refreshes
 * Preferences. Dispose removes both handlers.
 */
using ActOutlookAddIn.Services;
using Microsoft.Office.Tools.Ribbon;
using System;

namespace ActOutlookAddIn.Commands
{
    public class DatabaseComboWrapper : IDisposable
    {
        private RibbonDropDown _databaseCombo;
        private IActRibbon _ribbon;

        public DatabaseComboWrapper(RibbonDropDown databaseCombo, IActRibbon ribbon)
        {
            _databaseCombo = databaseCombo;
            _ribbon = ribbon;
            _databaseCombo.SelectionChanged += DatabaseCombo_SelectionChanged;
            Configure();
        }

        private void Configure()
        {
            var db = ServiceContainer.Current.Get<IActDatabaseService>();
            db.ActiveDatabaseChanged += Db_ActiveDatabaseChanged;
            var databases = db.Databases;
            RibbonDropDownItem primary = null;
            foreach (var actDatabase in databases)
            {
                RibbonDropDownItem item = _ribbon.RibbonFactory.CreateRibbonDropDownItem();
                item.Label = actDatabase.Name;
                // If several databases report IsPrimary, the last one in the list is selected.
                if (actDatabase.IsPrimary)
                    primary = item;
                item.Tag = actDatabase;

                _databaseCombo.Items.Add(item);
            }

            if (primary != null)
                _databaseCombo.SelectedItem = primary;
            _ribbon.SetPreferencesEnabled();
        }

        private void Db_ActiveDatabaseChanged(object sender, EventArgs e)
        {
            var db = ServiceContainer.Current.Get<IActDatabaseService>();
            var activeDB = db.ActiveDatabase;
            // The whole ribbon is disabled while the newly active database is not connected.
            _ribbon.Enabled = activeDB.Connected;
            _ribbon.SetPreferencesEnabled();
        }

        private void DatabaseCombo_SelectionChanged(object sender, RibbonControlEventArgs e)
        {
            var db = ServiceContainer.Current.Get<IActDatabaseService>();
            // The returned Task<bool> is not awaited, so this handler returns before activation
            // completes.
            db.ActivateDatabase(((ActDatabase)_databaseCombo.SelectedItem.Tag).Name);
        }


        public void Dispose()
        {
            // _ribbon doubles as the disposed marker, so a second Dispose call does nothing.
            if (_ribbon != null)
            {
                _ribbon = null;
                _databaseCombo.SelectionChanged -= DatabaseCombo_SelectionChanged;
                var db = ServiceContainer.Current.Get<IActDatabaseService>();
                db.ActiveDatabaseChanged -= Db_ActiveDatabaseChanged;
            }
        }
    }
}
