/*
 * Reads test data from CSV files and sends it through the web API client to create, edit and
 * delete contacts and to create preferences. RunMethods calls each loader only when its file
 * exists. Each loader maps file lines to request objects, sends them one at a time and waits for
 * each response, logging whether the expected status came back. Any exception ends that loader and
 * is logged.
 */
using Act.WebAPI;
using Act.WebAPI.Contracts;
using Act.WebAPI.Repository;
using System;
using System.IO;
using System.Linq;
using System.Net;

namespace ActOutlookAddIn
{
    public class ContactTesting
    {
        private readonly ILogSupport _logger;

        public ContactTesting(ILogSupport logger)
        {
            _logger = logger;
        }

        private string TypeName => GetType().Name;

        public void LoadTestContacts(IApiClient client, string fileName)
        {
            try
            {
                _logger.BeginMethod(TypeName, "LoadTestContacts");
                // Each line is split on commas with empty fields dropped, so a line needs three
                // non-empty fields: first name, last name, email. "Ann,,Lee" gives only two fields
                // and throws, which stops the rest of the file. The ToList at the end runs this
                // lazy query; without it no requests would be sent.
                var contacts = File.ReadLines(fileName)
               .Select(l =>
               {
                   _logger.LogDebug($"LoadTestContacts (l = {l})");
                   var items = l.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                   return new Contact()
                   {
                       FirstName = items[0],
                       LastName = items[1],
                       EmailAddress = items[2]
                   };
               })
               .Select(c =>
               {
                   _logger.LogDebug($"ContactsPostAsync (c = {c})");
                   var response = client.ContactsPostAsync(c).Result;
                   // Only 201 Created counts as success; any other status logs a failure and
                   // yields null for that line.
                   if (response.StatusCode == HttpStatusCode.Created)
                   {
                       _logger.LogDebug($"Loaded contact: {c}");
                       return response.Result;
                   }
                   else
                   {
                       _logger.LogDebug($"Could not load contact: {c}");
                       return null;
                   }
               })
               .ToList();
                // Skipped when an exception is thrown, unlike DeleteTestContacts and
                // EditTestContacts, which end the method after the catch.
                _logger.EndMethod(TypeName, "LoadTestContacts");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex);
            }
        }

        public void LoadTestPreferences(IApiClient client, string fileName)
        {
            try
            {
                _logger.BeginMethod(TypeName, "LoadTestPreferences");
                // only loaded first 500
                var prefs = File.ReadLines(fileName)
               .Take(500)
               .Select(l =>
               {
                   _logger.LogDebug($"LoadTestPreferences (l = {l})");
                   // Name and value are the first two non-empty fields; the Take(500) above means
                   // lines after the 500th are never read.
                   var items = l.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                   return new Preference()
                   {
                       Name = items[0],
                       Value = items[1]
                   };
               })
               .Select(p =>
               {
                   _logger.LogDebug($"LoadTestPreferences (p = {p})");
                   var response = client.PreferencesPostAsync(p).Result;
                   // Preferences count as loaded on 200 OK, not 201.
                   if (response.StatusCode == HttpStatusCode.OK)
                   {
                       _logger.LogDebug($"Loaded preference: {p}");
                       return response.Result;
                   }
                   else
                   {
                       _logger.LogDebug($"Could not load preference: {p}");
                       return null;
                   }
               })
               .ToList();
                _logger.EndMethod(TypeName, "LoadTestPreferences");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex);
            }
        }

        public void DeleteTestContacts(IApiClient client, string fileName)
        {
            try
            {
                _logger.BeginMethod(TypeName, "DeleteTestContacts");
                var contacts = File.ReadLines(fileName)
               .Select(l =>
               {
                   _logger.LogDebug($"DeleteTestContacts (l = {l})");
                   var items = l.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                   // Only the first field, the contact id, is used; any further fields are
                   // ignored.
                   return items[0];
               })
               .Select(cId =>
               {
                   _logger.LogDebug($"ContactsDeleteAsync (id = {cId}");
                   var response = client.ContactsDeleteAsync(cId).Result;
                   // Deletion counts as done only on 204 No Content.
                   if (response.StatusCode == HttpStatusCode.NoContent)
                   {
                       _logger.LogDebug($"Deleted contact: {cId}");
                       return response.Result;
                   }
                   else
                   {
                       _logger.LogDebug($"Could not delete contact: {cId}");
                       return null;
                   }
               })
               .ToList();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex);
            }
            // Reached even after a failure, because it follows the catch.
            _logger.EndMethod(TypeName, "DeleteTestContacts");
        }

        public void EditTestContacts(IApiClient client, string fileName)
        {
            try
            {
                _logger.BeginMethod(TypeName, "EditTestContacts");
                var contacts = File.ReadLines(fileName)
               .Select(l =>
               {
                   _logger.LogDebug($"EditTestContacts (l = {l})");
                   // Fields in order: id, first name, last name, company, email. Empty fields are
                   // dropped before indexing, so "7,Ann,Lee,,x" gives four items and items[4]
                   // throws.
                   var items = l.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                   return new Contact()
                   {
                       Id = items[0],
                       FirstName = items[1],
                       LastName = items[2],
                       Company = items[3],
                       EmailAddress = items[4]
                   };
               })
               .Select(c =>
               {
                   _logger.LogDebug($"ContactsPatchAsync (c = {c})");
                   // The id from the line both addresses the patch and travels in the body.
                   var response = client.ContactsPatchAsync(c.Id, c).Result;
                   if (response.StatusCode == HttpStatusCode.OK)
                   {
                       _logger.LogDebug($"Edited contact: {c}");
                       return response.Result;
                   }
                   else
                   {
                       _logger.LogDebug($"Could not edit contact: {c}");
                       return null;
                   }
               })
               .ToList();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex);
            }
            _logger.EndMethod(TypeName, "EditTestContacts");
        }

        public void RunMethods(IApiClient apiClient)
        {
            // Paths are relative to the parent of the current working directory. Order: create,
            // delete, edit, then preferences.
            RunIfExists(@"..\FakeNames.csv", apiClient, LoadTestContacts);
            RunIfExists(@"..\DeleteTestContacts.csv", apiClient, DeleteTestContacts);
            RunIfExists(@"..\EditTestContacts.csv", apiClient, EditTestContacts);
            RunIfExists(@"..\Preferences.csv", apiClient, LoadTestPreferences);
        }

        /// <summary>
        /// A missing file skips that step without logging.
        /// </summary>
        private void RunIfExists(string path, IApiClient client, Action<IApiClient, string> method)
        {
            if (File.Exists(path))
            {
                method(client, path);
            }
        }
    }
}
