/*
 * Contract exposing a settable group list, a cancellable loader reporting success, and a contact
 * fetch by group id.
 */
using Act.WebAPI.Contracts;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ActOutlookAddIn.Services
{
    public interface IGroupService
    {
        List<Group> Groups { get; set; }

        Task<bool> LoadGroups(CancellationToken token);
        Task<List<Contact>> ContactsGetAsync(string groupId);
    }
}
