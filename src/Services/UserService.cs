/*
 * Fetches the database's users through the API client and picks the current user by matching user
 * names, ignoring case, against the configured login name. If anything throws, the error is logged
 * and false is returned, and the earlier UserInfos and CurrentUserInfo stay as they were.
 */
using Act.WebAPI;
using Act.WebAPI.Contracts;
using Act.WebAPI.Repository;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ActOutlookAddIn.Services
{
    /// <summary>
    /// The database's users; the current one is the user whose name the database's
    /// configuration logs in with.
    /// </summary>
    public class UserService : IUserService
    {
        private readonly IApiClient _client;
        private readonly ILogSupport _logSupport;

        public UserService(IApiClient client, ILogSupport logSupport)
        {
            _client = client;
            _logSupport = logSupport;
        }

        public List<UserInfo> UserInfos { get; private set; } = new List<UserInfo>();

        public UserInfo CurrentUserInfo { get; private set; }

        public async Task<bool> LoadUserInfos(string primary)
        {
            _logSupport.BeginMethod(nameof(UserService), nameof(LoadUserInfos));
            bool success = false;
            try
            {
                // ConfigureAwait(false) lets the rest of the method run off the caller's context,
                // so the properties may be set on a pool thread.
                var response = await _client.UsersGetAsync().ConfigureAwait(false);
                UserInfos = response.Result.ToList();
                // This is null when no name matches. For example, a configured "jsmith" matches
                // "JSmith" but not "j.smith".
                CurrentUserInfo = UserInfos.FirstOrDefault(u =>
                    string.Equals(u.UserName, _client.Configuration.User, StringComparison.OrdinalIgnoreCase));
                success = true;
            }
            catch (Exception ex)
            {
                _logSupport.LogError(ex, nameof(LoadUserInfos));
            }
            // This runs after the catch, so the end of the method is logged on success and on
            // failure alike.
            _logSupport.EndMethod(nameof(UserService), nameof(LoadUserInfos));
            return success;
        }
    }
}
