/*
 * Keeps Outlook appointment EntryIDs paired with Act activity IDs, persisted as XML at the path
 * given to the constructor. It removes Act activities whose appointments no longer open in
 * Outlook. CreateActivity adds pairs through AddWatchItem. ScanForDeletes tries each watched ID
 * against the default calendar's store, deletes the Act activity when the appointment is missing,
 * and queues each successful deletion. MergeItems then drops the queued items from the watch list
 * and rewrites the file, with a single lock guarding both lists.
 */
using Outlook = Microsoft.Office.Interop.Outlook;
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using System.Linq;
using System.Runtime.InteropServices;

namespace ActOutlookAddIn.Services
{
    public class AppointmentWatcher : IAppointmentWatcher
    {
        /// <summary>
        /// Guards both lists against overlapping AddWatchItem, AddToDeletedItems and MergeItems
        /// calls.
        /// </summary>
        private readonly object locker = new object();
        private readonly List<AppointmentWatchItem> _watchedItems;
        /// <summary>
        /// Holds watch items whose Act activity was deleted during a scan, until MergeItems removes
        /// them from _watchedItems.
        /// </summary>
        private readonly List<AppointmentWatchItem> _deletedItems;
        private readonly string _path;

        /// <summary>
        /// Leaves _path null and reads no file.
        /// </summary>
        public AppointmentWatcher()
        {
            _watchedItems = new List<AppointmentWatchItem>();
            _deletedItems = new List<AppointmentWatchItem>();
        }
        public AppointmentWatcher(string filePath) : this()
        {
            _path = filePath;
            LoadItems();
        }

        /// <summary>
        /// A missing file is created by saving the empty list, and an unreadable file is ignored so
        /// the watcher starts empty. Loaded items are appended to _watchedItems.
        /// </summary>
        void LoadItems()
        {
            if (!File.Exists(_path))
            {
                SaveItems();
            }
            else
            {
                try
                {
                    var serializer = new XmlSerializer(typeof(List<AppointmentWatchItem>));
                    using (TextReader reader = new StreamReader(_path))
                    {
                        var items = (List<AppointmentWatchItem>) serializer.Deserialize(reader);
                        if (items != null && items.Count > 0)
                        {
                            foreach (var x in items)
                            {
                                _watchedItems.Add(x);
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    // Do nothing
                }
            }
        }

        /// <summary>
        /// Removal uses the items' Equals. The queued items are the same references as in the list,
        /// because the scan's snapshot copies references only. Nothing is saved when nothing was
        /// queued.
        /// </summary>
        void MergeItems()
        {
            lock (locker)
            {
                if(_deletedItems.Count == 0) return;

                foreach (AppointmentWatchItem ai in _deletedItems)
                {
                    _watchedItems.Remove(ai);
                }
                SaveItems();
            }
        }

        /// <summary>
        /// Overwrites the whole file with the current list. Write errors are swallowed, so the file
        /// can lag behind memory.
        /// </summary>
        private void SaveItems()
        {
            try
            {
                var serializer = new XmlSerializer(typeof(List<AppointmentWatchItem>));
                using (TextWriter writer = new StreamWriter(_path))
                {
                    serializer.Serialize(writer, _watchedItems);
                }
            }
            catch (Exception)
            {
                // Do nothing
            }
        }

        /// <summary>
        /// The first mapping for an EntryID wins. A repeat call with another Act ID is ignored and
        /// nothing is written.
        /// </summary>
        public void AddWatchItem(string outlookItemId, string actItemId)
        {
            lock (locker)
            {
                AppointmentWatchItem watchItem =
                    _watchedItems.FirstOrDefault(i => i.OutlookItemId == outlookItemId);

                if (watchItem != null)
                {
                    return;
                }

                _watchedItems.Add(new AppointmentWatchItem(outlookItemId, actItemId));
                SaveItems();
            }
        }

        /// <summary>
        /// Returns without scanning when the application or the activities service is null.
        /// </summary>
        public void ScanForDeletes(Outlook.Application application)
        {
            var activityService = ServiceContainer.Current.Get<IActDatabaseService>().PrimaryDatabase.Activities;
            if (application == null || activityService == null)
                return;

            // Every watched EntryID is looked up in this default calendar's store.
            Outlook.MAPIFolder sharedCalFolder = application.Session.GetDefaultFolder(Outlook.OlDefaultFolders.olFolderCalendar);

            string storeId = sharedCalFolder.StoreID;

            // The scan runs over a copy, so an item added meanwhile waits for the next scan.
            List<AppointmentWatchItem> watchedItems;
            lock (locker) watchedItems = _watchedItems.ToList();
            if (watchedItems.Count > 0)
            {
                foreach (AppointmentWatchItem aptWatchItem in watchedItems)
                {
                    Outlook.AppointmentItem aptItem = null;
                    try
                    {
                        // An ID that still resolves to an appointment is kept. A throw, as when
                        // the item no longer exists, or a non-appointment result falls through to
                        // the delete.
                        aptItem =
                            application.Session.GetItemFromID(aptWatchItem.OutlookItemId, storeId) as
                                Outlook.AppointmentItem;
                        if (aptItem != null)
                        {
                            Marshal.ReleaseComObject(aptItem);
                            continue;
                        }

                    }
                    catch (System.Exception)
                    {
                        // Do Nothing
                    }

                    try
                    {
                        // Blocks on the delete. Removals are collected and applied after the loop.
                        var success = activityService.DeleteActivtyFromActCalendar(aptWatchItem.ActItemId).Result;
                        // Only confirmed deletions are queued, so a failed delete is tried again
                        // on the next scan.
                        if (success)
                            AddToDeletedItems(aptWatchItem);
                    }
                    catch (System.Exception)
                    {
                        //Do Nothing
                    }

                }
                // Applies the queued removals and saves once, after the whole pass.
                MergeItems();
            }
            Marshal.ReleaseComObject(sharedCalFolder);
        }
        void AddToDeletedItems(AppointmentWatchItem aptItem)
        {
            lock (locker)
            {
                _deletedItems.Add(aptItem);
            }
        }
    }
}
