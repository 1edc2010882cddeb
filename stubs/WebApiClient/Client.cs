// Stand-in for the CRM web API client library (its API client, repository clients, query
// options and exceptions), which cannot be had here. It sends HTTP requests with the bearer token,
// the database name and the server name to the web API address that the database's registry
// entry names, and reads JSON answers. Only the members that the add-in calls are here.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Act.WebAPI.Contracts;
using Act.WebAPI.Exceptions;
using Newtonsoft.Json;

namespace Act.WebAPI
{
    public interface ILogSupport
    {
        void LogError(Exception exception, [CallerMemberName] string method = "");
        void LogDebug(string message);
        void LogDebug(bool condition, string message);
        void BeginMethod(string typeName, [CallerMemberName] string methodName = "");
        void EndMethod(string typeName, [CallerMemberName] string methodName = "");
    }

    public class QueryOptions
    {
        public string Filter { get; set; }
        public string OrderBy { get; set; }
        public int? Top { get; set; }
        public int? Skip { get; set; }

        public string ToQueryString()
        {
            var parts = new List<string>();
            if (!string.IsNullOrEmpty(Filter)) parts.Add("$filter=" + Uri.EscapeDataString(Filter));
            if (!string.IsNullOrEmpty(OrderBy)) parts.Add("$orderby=" + Uri.EscapeDataString(OrderBy));
            if (Top.HasValue) parts.Add("$top=" + Top.Value);
            if (Skip.HasValue) parts.Add("$skip=" + Skip.Value);
            return parts.Count == 0 ? string.Empty : "?" + string.Join("&", parts);
        }
    }

    public static class HttpHelpers
    {
        public static Dictionary<string, IEnumerable<string>> ExtractHeaders(HttpResponseMessage response)
        {
            var headers = response.Headers.ToDictionary(h => h.Key, h => h.Value, StringComparer.OrdinalIgnoreCase);
            if (response.Content != null)
                foreach (var header in response.Content.Headers)
                    headers[header.Key] = header.Value;
            return headers;
        }
    }

    public class ApiResponse<T>
    {
        public const string PagesHeader = "X-Total-Pages";

        public ApiResponse(HttpResponseMessage response, T result)
        {
            StatusCode = response.StatusCode;
            Headers = HttpHelpers.ExtractHeaders(response);
            Result = result;
            if (Headers.TryGetValue(PagesHeader, out var pages) && int.TryParse(pages.FirstOrDefault(), out var count))
                Pages = count;
        }

        public HttpStatusCode StatusCode { get; }
        public Dictionary<string, IEnumerable<string>> Headers { get; }
        public T Result { get; }
        public int Pages { get; }
    }

    public class FileParameter
    {
        public FileParameter(Stream data, string fileName, string contentType)
        {
            Data = data;
            FileName = fileName;
            ContentType = contentType;
        }

        public Stream Data { get; }
        public string FileName { get; }
        public string ContentType { get; }
    }
}

namespace Act.WebAPI.Exceptions
{
    public class WebApiException : Exception
    {
        public WebApiException(HttpStatusCode statusCode, string message) : base(message)
        {
            StatusCode = statusCode;
        }

        public HttpStatusCode StatusCode { get; }
    }
}

namespace Act.WebAPI.Repository
{
    /// <summary>An OData filter expression, rendered into the $filter text.</summary>
    public class OData
    {
        private readonly string _text;

        private OData(string text)
        {
            _text = text;
        }

        public static OData And(params OData[] terms) => new OData(string.Join(" and ", terms.Select(t => t._text)));

        public static OData Contains(string field, string value) => new OData($"contains({field},'{value}')");

        public static OData NotEqual(string field, string value) => new OData($"{field} ne {Literal(value)}");

        private static string Literal(string value) => value == null ? "null" : $"'{value}'";

        public string Render() => _text;
    }

    public interface IApiClient
    {
        ActDatabaseConfiguration Configuration { get; }
        bool Connected { get; }
        Task<bool> AuthorizeAsync(CancellationToken cancellationToken);
        Task<ApiResponse<Contact>> MyContactGetAsync();
        Task<ApiResponse<ICollection<Contact>>> ContactsGetAsync(QueryOptions options, CancellationToken cancellationToken = default(CancellationToken));
        Task<ApiResponse<Contact>> ContactsPostAsync(Contact contact);
        Task<ApiResponse<Contact>> ContactsPatchAsync(string id, Contact contact);
        Task<ApiResponse<object>> ContactsDeleteAsync(string id);
        Task<ApiResponse<ICollection<Group>>> GroupsGetAsync(CancellationToken cancellationToken);
        Task<ApiResponse<ICollection<Company>>> CompaniesGetAsync();
        Task<ApiResponse<ICollection<Preference>>> PreferencesGetAsync(QueryOptions options);
        Task<ApiResponse<Preference>> PreferencesPostAsync(Preference preference);
        Task<ApiResponse<Preference>> PreferencesPutAsync(string id, Preference preference);
        Task<ApiResponse<History>> HistoryPostAsync(History history);
        Task<ApiResponse<ICollection<HistoryType2>>> HistoryTypesGetAsync();
        Task<ApiResponse<ActivityOccurrence>> ActivitiesPostAsync(ActivityOccurrence activity);
        Task<ApiResponse<ActivityOccurrence>> ActivitiesPutAsync(string id, ActivityOccurrence activity);
        Task<ApiResponse<object>> ActivitiesDeleteAsync(string id);
        Task<ApiResponse<List<ActivityOccurrence>>> ActivityGetByGlobalIdAsync(string globalId);
        Task<ApiResponse<ICollection<ActivityType>>> ActivityTypesGetAsync();
        Task<ApiResponse<ICollection<PriorityType>>> ActivityPrioritiesGetAsync(CancellationToken cancellationToken);
        Task<ApiResponse<ICollection<UserInfo>>> UsersGetAsync();
    }

    public interface IAttachmentsClient
    {
        Task<ApiResponse<object>> HistoryPostAsync(string historyId, FileParameter file);
    }

    public interface ICompaniesClient
    {
        Task<ApiResponse<ICollection<Contact>>> ContactsGetAsync(string companyId);
    }

    public interface IGroupsClient
    {
        Task<ApiResponse<ICollection<Contact>>> ContactsGetAsync(string groupId);
        Task<ApiResponse<ICollection<Contact>>> ContactsGetAsync(string groupId, int page, int pageSize, CancellationToken cancellationToken);
    }

    public interface IMetadataClient
    {
        Task<ApiResponse<ICollection<Field>>> GetContactEmailFields(CancellationToken cancellationToken);
        Task<ApiResponse<ICollection<Field>>> GetContactFields(CancellationToken cancellationToken);
        Task<ApiResponse<bool>> RefreshServerCache(CancellationToken cancellationToken);
    }

    /// <summary>
    /// One HTTP client over a configured database. Answers of 2xx and 404 come back as an
    /// ApiResponse; any other status throws a WebApiException.
    /// </summary>
    public class ApiClient : IApiClient, IAttachmentsClient, IMetadataClient
    {
        private static readonly HttpClient Http = new HttpClient();

        public ApiClient(ActDatabaseConfiguration configuration)
        {
            Configuration = configuration;
            Companies = new CompaniesClient(this);
            Groups = new GroupsClient(this);
        }

        public ActDatabaseConfiguration Configuration { get; }
        public bool Connected { get; private set; }
        public ICompaniesClient Companies { get; }
        public IGroupsClient Groups { get; }

        /// <summary>Asks the server for a bearer token with the configured user and password.</summary>
        public async Task<bool> AuthorizeAsync(CancellationToken cancellationToken)
        {
            var request = NewRequest(HttpMethod.Get, "/authorize");
            var credentials = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{Configuration.User}:{Configuration.Password}"));
            request.Headers.Authorization = new AuthenticationHeaderValue("Basic", credentials);
            var response = await Http.SendAsync(request, cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                Connected = false;
                throw new WebApiException(response.StatusCode, await response.Content.ReadAsStringAsync().ConfigureAwait(false));
            }
            Configuration.BearerToken = JsonConvert.DeserializeObject<string>(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
            Connected = true;
            return true;
        }

        private HttpRequestMessage NewRequest(HttpMethod method, string path, object body = null)
        {
            var request = new HttpRequestMessage(method, Configuration.WebAPIUrl.TrimEnd('/') + path);
            if (!string.IsNullOrEmpty(Configuration.BearerToken))
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Configuration.BearerToken);
            request.Headers.Add("Act-Database-Name", Configuration.Database ?? string.Empty);
            request.Headers.Add("Act-Server-Name", Configuration.Host ?? string.Empty);
            if (body != null)
                request.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
            return request;
        }

        internal async Task<ApiResponse<T>> SendAsync<T>(HttpMethod method, string path, object body = null,
            CancellationToken cancellationToken = default(CancellationToken), HttpContent content = null)
        {
            var request = NewRequest(method, path, body);
            if (content != null) request.Content = content;
            var response = await Http.SendAsync(request, cancellationToken).ConfigureAwait(false);
            var text = response.Content == null ? null : await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (response.StatusCode == HttpStatusCode.NotFound)
                return new ApiResponse<T>(response, default(T));
            if (!response.IsSuccessStatusCode)
                throw new WebApiException(response.StatusCode, $"{method} {path}: {(int)response.StatusCode} {text}");
            var result = string.IsNullOrEmpty(text) ? default(T) : JsonConvert.DeserializeObject<T>(text);
            return new ApiResponse<T>(response, result);
        }

        public Task<ApiResponse<Contact>> MyContactGetAsync() => SendAsync<Contact>(HttpMethod.Get, "/api/users/me/contact");

        public Task<ApiResponse<ICollection<Contact>>> ContactsGetAsync(QueryOptions options, CancellationToken cancellationToken = default(CancellationToken))
            => SendAsync<ICollection<Contact>>(HttpMethod.Get, "/api/contacts" + (options?.ToQueryString() ?? string.Empty), null, cancellationToken);

        public Task<ApiResponse<Contact>> ContactsPostAsync(Contact contact) => SendAsync<Contact>(HttpMethod.Post, "/api/contacts", contact);

        public Task<ApiResponse<Contact>> ContactsPatchAsync(string id, Contact contact) => SendAsync<Contact>(new HttpMethod("PATCH"), $"/api/contacts/{id}", contact);

        public Task<ApiResponse<object>> ContactsDeleteAsync(string id) => SendAsync<object>(HttpMethod.Delete, $"/api/contacts/{id}");

        public Task<ApiResponse<ICollection<Group>>> GroupsGetAsync(CancellationToken cancellationToken)
            => SendAsync<ICollection<Group>>(HttpMethod.Get, "/api/groups", null, cancellationToken);

        public Task<ApiResponse<ICollection<Company>>> CompaniesGetAsync() => SendAsync<ICollection<Company>>(HttpMethod.Get, "/api/companies");

        public Task<ApiResponse<ICollection<Preference>>> PreferencesGetAsync(QueryOptions options)
            => SendAsync<ICollection<Preference>>(HttpMethod.Get, "/api/preferences" + (options?.ToQueryString() ?? string.Empty));

        public Task<ApiResponse<Preference>> PreferencesPostAsync(Preference preference) => SendAsync<Preference>(HttpMethod.Post, "/api/preferences", preference);

        public Task<ApiResponse<Preference>> PreferencesPutAsync(string id, Preference preference) => SendAsync<Preference>(HttpMethod.Put, $"/api/preferences/{id}", preference);

        public Task<ApiResponse<History>> HistoryPostAsync(History history) => SendAsync<History>(HttpMethod.Post, "/api/history", history);

        public Task<ApiResponse<ICollection<HistoryType2>>> HistoryTypesGetAsync() => SendAsync<ICollection<HistoryType2>>(HttpMethod.Get, "/api/historytypes");

        public Task<ApiResponse<ActivityOccurrence>> ActivitiesPostAsync(ActivityOccurrence activity) => SendAsync<ActivityOccurrence>(HttpMethod.Post, "/api/activities", activity);

        public Task<ApiResponse<ActivityOccurrence>> ActivitiesPutAsync(string id, ActivityOccurrence activity) => SendAsync<ActivityOccurrence>(HttpMethod.Put, $"/api/activities/{id}", activity);

        public Task<ApiResponse<object>> ActivitiesDeleteAsync(string id) => SendAsync<object>(HttpMethod.Delete, $"/api/activities/{id}");

        public Task<ApiResponse<List<ActivityOccurrence>>> ActivityGetByGlobalIdAsync(string globalId)
            => SendAsync<List<ActivityOccurrence>>(HttpMethod.Get, "/api/activities?externalId=" + Uri.EscapeDataString(globalId ?? string.Empty));

        public Task<ApiResponse<ICollection<ActivityType>>> ActivityTypesGetAsync() => SendAsync<ICollection<ActivityType>>(HttpMethod.Get, "/api/activitytypes");

        public Task<ApiResponse<ICollection<PriorityType>>> ActivityPrioritiesGetAsync(CancellationToken cancellationToken)
            => SendAsync<ICollection<PriorityType>>(HttpMethod.Get, "/api/activitypriorities", null, cancellationToken);

        public Task<ApiResponse<ICollection<UserInfo>>> UsersGetAsync() => SendAsync<ICollection<UserInfo>>(HttpMethod.Get, "/api/users");

        Task<ApiResponse<object>> IAttachmentsClient.HistoryPostAsync(string historyId, FileParameter file)
        {
            var content = new MultipartFormDataContent();
            var part = new StreamContent(file.Data);
            part.Headers.ContentType = MediaTypeHeaderValue.Parse(file.ContentType);
            content.Add(part, "file", Path.GetFileName(file.FileName));
            return SendAsync<object>(HttpMethod.Post, $"/api/history/{historyId}/attachment", null, default(CancellationToken), content);
        }

        public Task<ApiResponse<ICollection<Field>>> GetContactEmailFields(CancellationToken cancellationToken)
            => SendAsync<ICollection<Field>>(HttpMethod.Get, "/api/metadata/contact/emailfields", null, cancellationToken);

        public Task<ApiResponse<ICollection<Field>>> GetContactFields(CancellationToken cancellationToken)
            => SendAsync<ICollection<Field>>(HttpMethod.Get, "/api/metadata/contact/fields", null, cancellationToken);

        public Task<ApiResponse<bool>> RefreshServerCache(CancellationToken cancellationToken)
            => SendAsync<bool>(HttpMethod.Post, "/api/metadata/refresh", null, cancellationToken);
    }

    public class CompaniesClient : ICompaniesClient
    {
        private readonly ApiClient _client;

        public CompaniesClient(ApiClient client)
        {
            _client = client;
        }

        public Task<ApiResponse<ICollection<Contact>>> ContactsGetAsync(string companyId)
            => _client.SendAsync<ICollection<Contact>>(HttpMethod.Get, $"/api/companies/{companyId}/contacts");
    }

    public class GroupsClient : IGroupsClient
    {
        private readonly ApiClient _client;

        public GroupsClient(ApiClient client)
        {
            _client = client;
        }

        public Task<ApiResponse<ICollection<Contact>>> ContactsGetAsync(string groupId)
            => _client.SendAsync<ICollection<Contact>>(HttpMethod.Get, $"/api/groups/{groupId}/contacts");

        public Task<ApiResponse<ICollection<Contact>>> ContactsGetAsync(string groupId, int page, int pageSize, CancellationToken cancellationToken)
            => _client.SendAsync<ICollection<Contact>>(HttpMethod.Get, $"/api/groups/{groupId}/contacts?$top={pageSize}&$skip={Math.Max(page - 1, 0) * pageSize}", null, cancellationToken);
    }
}
