/*
 * Contract for Act contact lookups. It loads contacts by company or by group, and adds a contact.
 * It finds contacts by one or several email addresses with extra search fields. It also reads the
 * active user's contact, the contact and email fields, and refreshes the server cache.
 */
using Act.WebAPI.Contracts;
using Act.WebAPI.Repository;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ActOutlookAddIn.Services
{
    public interface IContactService
    {
        Task<ICollection<Contact>> LoadCompanyContacts(string companyId);
        IEnumerable<Contact> LoadSelectedCompanyContacts(string companyId);
        /// <summary>
        /// page and pageSize pick one slice of the group; the token lets a long load be cancelled.
        /// </summary>
        Task<ICollection<Contact>> LoadGroupContacts(string groupId, int page, int pageSize, CancellationToken cancellationToken);
        IEnumerable<Contact> LoadSelectedGroupContacts(string groupId);
        Task<string> AddContact(Contact contact);
        Task<List<Contact>> GetContactFromEmail(string emailAddress, List<string> additionalSearchFields);
        Task<List<Contact>> GetContactsFromEmail(List<string> contactEmails, List<string> additionalSearchFields);

        Task<List<string>> EmailFields();
        Task<Contact> GetActiveUserContact();

        Task<List<Field>> GetContactEmailFields(CancellationToken token);

        Task<List<Field>> GetContactFields(CancellationToken cancellationToken);

        Task<bool> RefreshServerCache(CancellationToken cancellationToken);
    }
}
