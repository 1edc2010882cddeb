/*
 * Walks an Outlook selection lazily and yields parsed data for each mail item, flagged as manually
 * attached. Dispose releases the selection's COM object.
 */
using static ActOutlookAddIn.OutlookApplication;
using System;
using System.Collections;
using System.Collections.Generic;
using Microsoft.Office.Interop.Outlook;

namespace ActOutlookAddIn
{
    public class EmailSelectionEnumerator : IEnumerable<MailItemData>, IDisposable
    {
        Selection _selection;
        public EmailSelectionEnumerator(Selection selection)
        {
            _selection = selection;
        }

        public IEnumerator<MailItemData> GetEnumerator()
        {
            // Indexes from 1 as Outlook collections do. Each enumeration reads the selection
            // again, and items that are not mail items are skipped.
            for (int i = 1; i < _selection.Count + 1; ++i)
            {
                if (!(_selection[i] is MailItem)) continue;
                MailItemData currMailItem = new MailItemData(_selection[i] as MailItem);
                currMailItem.manualAttach = true;
                yield return currMailItem;
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public void Dispose()
        {
            // The null check makes a second Dispose do nothing.
            if (_selection == null) return;

            System.Runtime.InteropServices.Marshal.ReleaseComObject(_selection);

            _selection = null;
        }
    }
}
