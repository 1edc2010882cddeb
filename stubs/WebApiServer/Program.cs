// Stand-in for the CRM's web API server, which cannot be had here. It listens on 127.0.0.1 at
// the port it is given, keeps its data in memory starting from a JSON data file (data.json
// beside it), issues a bearer token for its user's name and password, answers 401 to wrong
// credentials or token, and prints one line for each request.
//   WebApiServer.exe serve --port N [--data FILE]
//   WebApiServer.exe register --port N [--index 1] [--default true] [--database NAME]
// "register" writes the database entry that the add-in reads from the registry.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace WebApiServer
{
    public static class Program
    {
        public const string RegistryBase = "ACT\\APFWOutlookAddressBooks";

        public static int Main(string[] args)
        {
            var options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 1; i + 1 < args.Length; i += 2)
                options[args[i].TrimStart('-')] = args[i + 1];
            string port = options.TryGetValue("port", out var p) ? p : "5180";
            string dataFile = options.TryGetValue("data", out var d) ? d
                : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data.json");

            switch (args.FirstOrDefault())
            {
                case "serve":
                    new Server(JObject.Parse(File.ReadAllText(dataFile))).Run("http://127.0.0.1:" + port + "/");
                    return 0;
                case "register":
                    var data = JObject.Parse(File.ReadAllText(dataFile));
                    Act.WebAPI.ActDatabaseConfiguration.Register(RegistryBase,
                        int.Parse(options.TryGetValue("index", out var index) ? index : "1"),
                        (string)data["user"]["userName"], (string)data["user"]["password"], "localhost",
                        options.TryGetValue("database", out var name) ? name : (string)data["database"], "http://127.0.0.1:" + port,
                        !options.TryGetValue("default", out var isDefault) || isDefault == "true");
                    Console.WriteLine($"registered database {name ?? (string)data["database"]} at http://127.0.0.1:{port}");
                    return 0;
                default:
                    Console.Error.WriteLine("usage: WebApiServer.exe serve|register --port N [--data FILE] [--index N] [--default true|false] [--database NAME]");
                    return 2;
            }
        }
    }

    public class Server
    {
        private readonly JObject _data;
        private readonly HashSet<string> _tokens = new HashSet<string>();
        private readonly object _lock = new object();
        private int _nextId = 1000;

        public Server(JObject data)
        {
            _data = data;
            foreach (var list in new[] { "history", "activities", "attachments" })
                if (_data[list] == null) _data[list] = new JArray();
        }

        public void Run(string prefix)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            Console.WriteLine("listening on " + prefix);
            while (true)
            {
                var context = listener.GetContext();
                System.Threading.Tasks.Task.Run(() => Handle(context));
            }
        }

        private void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            int status;
            object body;
            try
            {
                string text = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
                lock (_lock)
                    (status, body) = Route(request, text);
            }
            catch (Exception ex)
            {
                (status, body) = (500, ex.Message);
            }
            Console.WriteLine($"{request.HttpMethod} {request.Url.PathAndQuery} -> {status}");
            var response = context.Response;
            response.StatusCode = status;
            if (body is Page page)
            {
                response.AddHeader("X-Total-Pages", page.Pages.ToString());
                body = page.Items;
            }
            byte[] bytes = body == null ? new byte[0] : Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(body));
            response.ContentType = "application/json";
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Close();
        }

        private class Page
        {
            public JArray Items;
            public int Pages;
        }

        private JArray List(string name) => (JArray)_data[name];

        private string NewId(string prefix) => prefix + (++_nextId);

        private static JToken ById(JArray list, string id) => list.FirstOrDefault(i => (string)i["id"] == id);

        private (int, object) Route(HttpListenerRequest request, string text)
        {
            string method = request.HttpMethod;
            string[] path = request.Url.AbsolutePath.Trim('/').Split('/');
            var query = request.QueryString;

            if (path[0] == "authorize")
                return Authorize(request.Headers["Authorization"]);

            string auth = request.Headers["Authorization"] ?? string.Empty;
            if (!auth.StartsWith("Bearer ") || !_tokens.Contains(auth.Substring(7)))
                return (401, "invalid token");
            if (path[0] != "api" || path.Length < 2)
                return (404, null);

            JObject body = string.IsNullOrEmpty(text) || !text.TrimStart().StartsWith("{") ? null : JObject.Parse(text);
            string resource = path[1];
            string id = path.Length > 2 ? path[2] : null;
            string sub = path.Length > 3 ? path[3] : null;
            string key = method + " " + resource + (id == null ? "" : "/" + (resource == "users" || resource == "metadata" ? id : "{id}")) + (sub == null ? "" : "/" + sub);

            switch (key)
            {
                case "GET contacts": return (200, Query(List("contacts"), query));
                case "POST contacts": return (201, Add("contacts", body, "c"));
                case "PATCH contacts/{id}": return Patch(List("contacts"), id, body);
                case "DELETE contacts/{id}": return Delete(List("contacts"), id);
                case "GET users": return (200, List("users"));
                case "GET users/me/contact":
                    return (200, ById(List("contacts"), (string)CurrentUser()?["contactId"]));
                case "GET groups": return (200, List("groups"));
                case "GET groups/{id}/contacts":
                    var members = (JArray)ById(List("groups"), id)?["contactIds"];
                    if (members == null) return (404, null);
                    return (200, Query(new JArray(List("contacts").Where(c => members.Any(m => (string)m == (string)c["id"]))), query));
                case "GET companies": return (200, List("companies"));
                case "GET companies/{id}/contacts":
                    var company = ById(List("companies"), id);
                    if (company == null) return (404, null);
                    return (200, new JArray(List("contacts").Where(c => string.Equals(Filter.Field(c, "company"), (string)company["name"], StringComparison.OrdinalIgnoreCase))));
                case "GET preferences": return (200, List("preferences"));
                case "POST preferences": return (200, Add("preferences", body, "p"));
                case "PUT preferences/{id}": return Replace(List("preferences"), id, body);
                case "GET history": return (200, List("history"));
                case "POST history": return (201, Add("history", body, "h"));
                case "POST history/{id}/attachment":
                    if (ById(List("history"), id) == null) return (404, null);
                    List("attachments").Add(new JObject { ["historyId"] = id, ["content"] = text });
                    return (201, null);
                case "GET historytypes": return (200, List("historyTypes"));
                case "GET activities":
                    string externalId = query["externalId"];
                    return (200, new JArray(List("activities").Where(a => externalId == null || Filter.Field(a, "externalId") == externalId)));
                case "POST activities": return (201, Add("activities", body, "a"));
                case "PUT activities/{id}": return Replace(List("activities"), id, body);
                case "DELETE activities/{id}": return Delete(List("activities"), id);
                case "GET activitytypes": return (200, List("activityTypes"));
                case "GET activitypriorities": return (200, List("priorities"));
                case "GET metadata/contact/emailfields": return (200, _data["emailFields"]);
                case "GET metadata/contact/fields": return (200, _data["contactFields"]);
                case "POST metadata/refresh": return (200, true);
                default: return (404, null);
            }
        }

        private JToken CurrentUser() => List("users").FirstOrDefault(u => (string)u["userName"] == (string)_data["user"]["userName"]);

        private (int, object) Authorize(string header)
        {
            string expected = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{_data["user"]["userName"]}:{_data["user"]["password"]}"));
            if (header != "Basic " + expected)
                return (401, "wrong user name or password");
            string token = Guid.NewGuid().ToString("N");
            _tokens.Add(token);
            return (200, token);
        }

        private JObject Add(string list, JObject item, string prefix)
        {
            item["id"] = NewId(prefix);
            List(list).Add(item);
            return item;
        }

        private (int, object) Patch(JArray list, string id, JObject changes)
        {
            var item = (JObject)ById(list, id);
            if (item == null) return (404, null);
            foreach (var property in changes.Properties().Where(p => p.Value.Type != JTokenType.Null && p.Name != "id"))
                item[item.Property(property.Name, StringComparison.OrdinalIgnoreCase)?.Name ?? property.Name] = property.Value;
            return (200, item);
        }

        private (int, object) Replace(JArray list, string id, JObject item)
        {
            var existing = ById(list, id);
            if (existing == null) return (404, null);
            item["id"] = id;
            existing.Replace(item);
            return (200, item);
        }

        private (int, object) Delete(JArray list, string id)
        {
            var existing = ById(list, id);
            if (existing == null) return (404, null);
            existing.Remove();
            return (204, null);
        }

        /// <summary>$filter, $orderby, $skip and $top, with the page count for $top.</summary>
        private static Page Query(JArray items, System.Collections.Specialized.NameValueCollection query)
        {
            IEnumerable<JToken> result = items;
            if (!string.IsNullOrEmpty(query["$filter"]))
                result = result.Where(new Filter(query["$filter"]).Matches);
            if (!string.IsNullOrEmpty(query["$orderby"]))
            {
                var order = query["$orderby"].Split(' ');
                result = order.Length > 1 && order[1] == "desc"
                    ? result.OrderByDescending(i => Filter.Field(i, order[0]))
                    : result.OrderBy(i => Filter.Field(i, order[0]));
            }
            var all = result.ToList();
            int skip = int.TryParse(query["$skip"], out var s) ? s : 0;
            int top = int.TryParse(query["$top"], out var t) && t > 0 ? t : Math.Max(all.Count, 1);
            return new Page
            {
                Items = new JArray(all.Skip(skip).Take(top)),
                Pages = (all.Count + top - 1) / top
            };
        }
    }

    /// <summary>
    /// The filters that the client renders: terms joined by "or" and "and" (and binds first);
    /// a term is tolower(f) eq 'v', f eq 'v', f ne 'v', f eq null, f ne null or contains(f,'v').
    /// </summary>
    public class Filter
    {
        private readonly List<List<string>> _alternatives;

        public Filter(string text)
        {
            _alternatives = SplitOutsideQuotes(text, " or ").Select(a => SplitOutsideQuotes(a, " and ")).ToList();
        }

        public bool Matches(JToken item) => _alternatives.Any(all => all.All(term => Term(item, term.Trim())));

        public static string Field(JToken item, string name)
        {
            var property = ((JObject)item).Properties().FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
            return property == null || property.Value.Type == JTokenType.Null ? null : property.Value.ToString();
        }

        private static bool Term(JToken item, string term)
        {
            if (term.StartsWith("contains("))
            {
                int comma = term.IndexOf(',');
                string field = term.Substring(9, comma - 9).Trim();
                string value = Literal(term.Substring(comma + 1).TrimEnd(')').Trim());
                return Field(item, field)?.IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0;
            }
            var parts = SplitOutsideQuotes(term, " ");
            if (parts.Count != 3)
                throw new FormatException("unsupported filter term: " + term);
            string name = parts[0];
            bool lower = name.StartsWith("tolower(");
            if (lower) name = name.Substring(8).TrimEnd(')');
            string actual = Field(item, name);
            if (lower) actual = actual?.ToLowerInvariant();
            string expected = parts[2] == "null" ? null : Literal(parts[2]);
            bool equal = actual == expected;
            switch (parts[1])
            {
                case "eq": return equal;
                case "ne": return !equal;
                default: throw new FormatException("unsupported operator: " + parts[1]);
            }
        }

        private static string Literal(string quoted) => quoted.Substring(1, quoted.Length - 2).Replace("''", "'");

        private static List<string> SplitOutsideQuotes(string text, string separator)
        {
            var parts = new List<string>();
            bool quoted = false;
            int start = 0;
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] == '\'') quoted = !quoted;
                else if (!quoted && string.CompareOrdinal(text, i, separator, 0, separator.Length) == 0)
                {
                    parts.Add(text.Substring(start, i - start));
                    start = i + separator.Length;
                    i = start - 1;
                }
            }
            parts.Add(text.Substring(start));
            return parts;
        }
    }
}
