/*
 * Contract holding user records and the current user, filled by LoadUserInfos from a primary
 * argument.
 */
using Act.WebAPI.Contracts;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ActOutlookAddIn.Services
{
    public interface IUserService
    {
        List<UserInfo> UserInfos { get; }
        UserInfo CurrentUserInfo { get; }

        Task<bool> LoadUserInfos(string primary);
    }
}
