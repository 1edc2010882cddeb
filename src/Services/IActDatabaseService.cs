/*
 * Contract for the service holding the known Act databases. It exposes the list, the primary and
 * the active entries, and activation by name. It also has an active-change event and settable
 * scheduler and dispatcher.
 */
using Act.WebAPI;
using Act.WebAPI.Contracts;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ActOutlookAddIn.Services
{
    public interface IActDatabaseService
    {
        TaskScheduler Scheduler { get; set; }

        System.Windows.Threading.Dispatcher Dispatcher { get; set; }

        ActDatabase PrimaryDatabase { get; }

        IList<ActDatabase> Databases { get; }

        void Add(ActDatabase actDatabase);

        Task<bool> ActivateDatabase(string databaseName);

        ActDatabase ActiveDatabase { get; }

        event EventHandler<EventArgs> ActiveDatabaseChanged;
    }
}
