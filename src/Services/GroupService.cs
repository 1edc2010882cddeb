/*
 * Wraps group calls to the Act Web API. LoadGroups caches every group in Groups, and
 * ContactsGetAsync fetches one group's contacts. Each method logs through ILogSupport and turns an
 * exception into a false result or an empty list rather than throwing.
 */
using Act.WebAPI;
using Act.WebAPI.Contracts;
using Act.WebAPI.Repository;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ActOutlookAddIn.Services
{
    public class GroupService : IGroupService
    {
        /// <summary>
        /// Starts empty, so anything read before a successful LoadGroups sees no groups.
        /// </summary>
        public List<Group> Groups { get; set; } = new List<Group>();

        private const string TypeName = "GroupService";

        private readonly ILogSupport _logSupport;
        private readonly IApiClient _apiClient;
        /// <summary>
        /// A group's contacts come from this client, while the group list comes from IApiClient.
        /// </summary>
        private readonly IGroupsClient _groups;

        public GroupService(IApiClient client, IGroupsClient groups, ILogSupport logSupport)
        {
            _apiClient = client;
            _groups = groups;
            _logSupport = logSupport;
        }

        /// <summary>
        /// Loads the groups.
        /// </summary>
        /// <returns></returns>
        public async Task<bool> LoadGroups(CancellationToken token)
        {
            bool success = false;

            _logSupport.BeginMethod(TypeName, "LoadGroups");

            try
            {
                ApiResponse<ICollection<Group>> response = await _apiClient.GroupsGetAsync(token);
                // Replaced only when the call and ToList succeed; on failure, including a null
                // Result, the previous list stays.
                Groups = response.Result.ToList();
                success = true;
            }
            catch (System.Exception ex)
            {
                _logSupport.LogError(ex, "LoadGroups");
            }

            _logSupport.EndMethod(TypeName, "LoadGroups");

            return success;

        }


        /// <summary>
        ///  GroupsApi.GroupsContactsGet with a return on error of an empty list.
        /// </summary>
        /// <param name="groupId"></param>
        public async Task<List<Contact>> ContactsGetAsync(string groupId)
        {
            _logSupport.BeginMethod(TypeName, "ContactsGetAsync");

            // Any failure yields an empty list, so callers cannot tell an error from a group with
            // no contacts.
            try
            {
                ApiResponse<ICollection<Contact>> response = await _groups.ContactsGetAsync(groupId);
                return response.Result.ToList();
            }
            catch (System.Exception ex)
            {
                _logSupport.LogError(ex, "ContactsGetAsync");
            }

            _logSupport.EndMethod(TypeName, "ContactsGetAsync");
            return new List<Contact>();
        }
    }


}
