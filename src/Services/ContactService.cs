/*
 * Loads, looks up and creates contacts through injected API clients, and reads contact field
 * metadata. Company and group contacts come either from typed clients that log errors and return
 * null, or from lazy iterators that build their own HttpClient with auth headers. Email lookups
 * turn one or more field names into a case-insensitive "or" filter and run one query per address,
 * one after another. The active user's contact and the email field names are cached in instance
 * fields after the first non-empty load. Most methods bracket their work with BeginMethod and
 * EndMethod log calls.
 */
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Net;
using Act.WebAPI;
using Act.WebAPI.Contracts;
using Act.WebAPI.Repository;
using Newtonsoft.Json;
using System.Linq;
using System;
using System.Collections.Generic;

namespace ActOutlookAddIn.Services
{
    public class ContactService : IContactService
    {
        private readonly ICompaniesClient _companiesClient;
        private readonly ILogSupport _logSupport;
        private readonly IApiClient _apiClient;
        private readonly IGroupsClient _groupsClient;
        private readonly IMetadataClient _metadataClient;

        /// <summary>
        /// Uses the runtime type, so a subclass would log its own name in BeginMethod and
        /// EndMethod.
        /// </summary>
        private string TypeName => GetType().Name;
        /// <summary>
        /// Serialises the server cache refresh in EmailFields, so concurrent callers do not run it
        /// at the same time.
        /// </summary>
        readonly object locker = new object();
        readonly bool _loaded = false;
        /// <summary>
        /// Cached email field names; null or empty means they are loaded again on the next
        /// EmailFields call.
        /// </summary>
        private List<string> _fields;

        /// <summary>
        /// Cached contact of the signed-in user, set only after a lookup that returns a result.
        /// </summary>
        Contact _activeUser = null;

        public ContactService(IApiClient apiClient, ICompaniesClient companiesClient, IGroupsClient groupsClient,  IMetadataClient metadataClient, ILogSupport logSupport)
        {
            _apiClient = apiClient;
            _companiesClient = companiesClient;
            _groupsClient = groupsClient;
            _metadataClient = metadataClient;
            _logSupport = logSupport;

        }
        /// <summary>
        /// If MyContactGetAsync yields a null Result, nothing is cached and null is returned, so
        /// the next call queries again.
        /// </summary>
        public async Task<Contact> GetActiveUserContact()
        {
            if (_activeUser != null) return _activeUser;

            var activeUserContact = await _apiClient.MyContactGetAsync();

            if (activeUserContact.Result != null)
                _activeUser = activeUserContact.Result;

            return _activeUser;

        }



        /// <summary>
        /// Any exception is logged and swallowed, so callers get null rather than an empty
        /// collection. EndMethod is logged on both paths.
        /// </summary>
        public async Task<ICollection<Contact>> LoadCompanyContacts(string companyId)
        {
            ICollection<Contact> companyContacts = null;
            _logSupport.BeginMethod(TypeName, "LoadCompanyContacts");
            try
            {
               
                var response = await _companiesClient.ContactsGetAsync(companyId).ConfigureAwait(false);
                companyContacts = response.Result;
            }
            catch (Exception ex)
            {
                _logSupport.LogError(ex, "LoadCompanyContacts");
            }
            _logSupport.EndMethod(TypeName, "LoadCompanyContacts");
            return companyContacts;
        }
        /// <summary>
        /// As an iterator, nothing runs, not even BeginMethod, until enumeration starts. The GET
        /// blocks on Result. A non-success status yields no items, and EndMethod is logged only if
        /// the caller enumerates to the end.
        /// </summary>
        public IEnumerable<Contact> LoadSelectedCompanyContacts(string companyId)
        {
            _logSupport.BeginMethod(TypeName, "LoadSelectedCompanyContacts");
            using var client = new HttpClient();
            dynamic authBundle = Crypto.GetAuthBundle();
            AddDefaultHeaders(client, authBundle);
             // With companyId "42" this gives "{WebAPIUrl}/api/companies/42/contacts", with
             // WebAPIUrl read from the auth bundle.
             string uri = string.Format("{0}/api/companies/{1}/contacts", authBundle.WebAPIUrl, companyId);
            using var response = client.GetAsync(uri).Result;
            if (response.IsSuccessStatusCode)
            {
                var settings = new JsonSerializerSettings();
                if (response.Content != null)
                {
                    var headers = HttpHelpers.ExtractHeaders(response);
                    var responseValue = response.Content.ReadAsStringAsync();
                    var contactCollection =
                        JsonConvert
                            .DeserializeObject<ICollection<Contact>>(responseValue.Result, settings);

                    // Wraps the deserialised list in the same response type the typed clients
                    // return, then yields its Result item by item.
                    var groupContacts = new ApiResponse<ICollection<Contact>>(response, contactCollection);
                    foreach (var c in groupContacts.Result)
                        yield return c;
                }
            }
            _logSupport.EndMethod(TypeName, "LoadSelectedCompanyContacts");
            
        }

        /// <summary>
        /// The bearer token comes from the shared API client's configuration, not from the bundle.
        /// The database and server names come from the bundle. With a null bundle, the client is
        /// left without any of these headers.
        /// </summary>
        private void AddDefaultHeaders(System.Net.Http.HttpClient client, dynamic authBundle)
        {
            if (authBundle != null)
            {
                client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer",
                        _apiClient.Configuration.BearerToken);
                client.DefaultRequestHeaders.Add("Act-Database-Name", authBundle.Database);
                client.DefaultRequestHeaders.Add("Act-Server-Name", authBundle.Host);
             
            }
        }

        /// <summary>
        /// Page and pageSize pass through unchanged. A cancellation raised through the token is an
        /// Exception, so it is caught and logged like other failures, and null is returned.
        /// </summary>
        public async Task<ICollection<Contact>> LoadGroupContacts(string groupId, int page, int pageSize, CancellationToken cancellationToken)
        {
            _logSupport.BeginMethod(TypeName, "LoadGroupContacts");
            ICollection<Contact> groupContacts = null;
            try
            {
               
                var response = await _groupsClient.ContactsGetAsync(groupId, page, pageSize, cancellationToken).ConfigureAwait(false);
                groupContacts = response.Result;
            }
            catch (Exception ex)
            {
                _logSupport.LogError(ex, "LoadGroupContacts");
            }
            _logSupport.EndMethod(TypeName, "LoadGroupContacts");
            return groupContacts;
        }

        /// <summary>
        /// Works like LoadSelectedCompanyContacts, but targets the group contacts route.
        /// </summary>
        public IEnumerable<Contact> LoadSelectedGroupContacts(string groupId)
        {
            _logSupport.BeginMethod(TypeName, "LoadSelectedGroupContacts");
            using var client = new HttpClient();
            dynamic authBundle = Crypto.GetAuthBundle();
            AddDefaultHeaders(client, authBundle);
            string uri = string.Format("{0}/api/groups/{1}/contacts", authBundle.WebAPIUrl, groupId);
            using var response = client.GetAsync(uri).Result;
            if (response.IsSuccessStatusCode)
            {
                var settings = new JsonSerializerSettings();
                if (response.Content != null)
                {
                    var headers = HttpHelpers.ExtractHeaders(response);
                    var payload = response.Content.ReadAsStringAsync();
                    var contactCollection =
                        JsonConvert
                            .DeserializeObject<ICollection<Contact>>(payload.Result, settings);

                    var groupContacts = new ApiResponse<ICollection<Contact>>(response, contactCollection);
                    foreach (var c in groupContacts.Result)
                        yield return c;
                }
            }
            _logSupport.EndMethod(TypeName, "LoadSelectedGroupContacts");
            
        }

        /// <summary>
        /// Returns the new contact's Id, or null on any failure. The debug log reads
        /// response.Result.Id before the assignment, so a null Result is also caught here and ends
        /// in null.
        /// </summary>
        public async Task<string> AddContact(Contact contact)
        {
            _logSupport.BeginMethod(TypeName, "AddContact");
            string contactId = null;
            try
            {
                _logSupport.LogDebug(string.Format("{0} {1}", contact.FullName, contact.EmailAddress));
                _logSupport.LogDebug("ContactPostAsync(contact)");
              
                var response = await _apiClient.ContactsPostAsync(contact).ConfigureAwait(false);
                _logSupport.LogDebug(string.Format("AddContact @ contactResponse.StatusCode {0} - Id {1}", response.StatusCode,
                    response.Result.Id));
                contactId = response.Result.Id;
            }
            catch (Exception ex)
            {
                _logSupport.LogError(ex, "AddContact");
            }
            _logSupport.EndMethod(TypeName, "AddContact");
            return contactId;
        }


        /// <summary>
        /// Returns null, not an empty list, when the status is not OK or nothing matches. Callers
        /// therefore need a null check.
        /// </summary>
        public async Task<List<Contact>> GetContactFromEmail(string emailAddress, List<string> additionalSearchFields)
        {
           
            QueryOptions options = new QueryOptions();
            List<string> queryParts = new List<string>();

            if (additionalSearchFields == null || additionalSearchFields.Count == 0)
            {
                options.Filter = $"tolower(emailaddress) eq '{emailAddress.ToLower().Replace("'", "''")}'";
            }
            else
            {
                _logSupport.LogDebug($"Multiple Email fields searched = {string.Join(",", additionalSearchFields)}");
                foreach (string field in additionalSearchFields)
                {
                    queryParts.Add($"tolower({field}) eq '{emailAddress.ToLower().Replace("'", "''")}'");
                }

                options.Filter =  String.Join(" or ", queryParts);
            }

            var result = await _apiClient.ContactsGetAsync(options);
            if (result.StatusCode == HttpStatusCode.OK && result.Result.Count > 0)
            {
                return result.Result.ToList();
            }
            return null;
        }

        /// <summary>
        /// Queries run one at a time in list order. Results are appended without removing
        /// duplicates, so a contact that matches two addresses appears twice. Addresses with no
        /// match add nothing.
        /// </summary>
        public async Task<List<Contact>> GetContactsFromEmail(List<string> contactEmails, List<string> additionalSearchFields)
        {
            List<Contact> contacts = new List<Contact>();

            foreach (var item in contactEmails)
            {
                List<Contact> searchedContacts = await GetContactFromEmail(item, additionalSearchFields);
                if (searchedContacts != null && searchedContacts.Count > 0)
                    contacts.AddRange(searchedContacts);
            }
            return contacts;
        }


        /// <summary>
        /// Only a non-empty cached list short-circuits. An empty result from the metadata client is
        /// stored but not reused, so the refresh and the query repeat on the next call.
        /// </summary>
        public async Task<List<string>> EmailFields()
        {
            if (_fields != null && _fields.Count > 0) return _fields;

            // Resolves the database service from the global container, so it must be registered
            // before this method is called.
            var service = ServiceContainer.Current.Get<IActDatabaseService>();
            var primary = service.PrimaryDatabase;

            lock (locker)
            {
                if (!_loaded)
                {
                    try
                    {
                        // The lock body blocks with Wait because await is not allowed inside a
                        // lock statement. A failed refresh is only logged, and the field query
                        // still runs.
                        primary.RefreshServerCache().Wait();
                    }
                    catch (Exception ex)
                    {
                        _logSupport.LogError(ex, "EmailFields");
                    }
                }
            }
            var dbFields = await GetContactEmailFields(primary.CancellationToken);
            _fields  = dbFields.Select(f => f.name).ToList();
            return _fields;
        }

        /// <summary>
        /// Copies the metadata result into a new list. A null Result gives an empty list, never
        /// null.
        /// </summary>
        public async Task<List<Field>> GetContactEmailFields(CancellationToken token)
        {
            var fields = new List<Field>();

            var response = await _metadataClient.GetContactEmailFields(token);
            if (response.Result != null)
            {
                foreach (var f in response.Result)
                {
                    fields.Add(f);
                }
            }
            return fields;
        }

        /// <summary>
        /// Same copy pattern as GetContactEmailFields, but over all contact fields rather than only
        /// email fields.
        /// </summary>
        public async Task<List<Field>> GetContactFields(CancellationToken token)
        {
            var fields = new List<Field>();

            var response = await _metadataClient.GetContactFields(token);
            if (response.Result != null)
            {
                foreach (var f in response.Result)
                {
                    fields.Add(f);
                }
            }
            return fields;
        }


        /// <summary>
        /// Returns true once the refresh completes. Exceptions, including cancellation, propagate
        /// to the caller instead of being logged.
        /// </summary>
        public async Task<bool> RefreshServerCache(System.Threading.CancellationToken cancellationToken)
        {
            await _metadataClient.RefreshServerCache(cancellationToken);
            return true;
        }
    }
}
