/*
 * Fetches all companies through the injected API client and keeps them in the public Companies
 * list, with begin and end log markers around the fetch. LoadCompanies returns false instead of
 * throwing when the fetch fails, and the previously held list then stays as it was.
 */
using Act.WebAPI;
using Act.WebAPI.Contracts;
using Act.WebAPI.Repository;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ActOutlookAddIn.Services
{
    public class CompanyService : ICompanyService
    {
        // ----------------------------------------------------------------------
        // entity variables
        // ----------------------------------------------------------------------

        public List<Company> Companies { get; set; } = new List<Company>();

        // ----------------------------------------------------------------------
        // private variables
        // ----------------------------------------------------------------------

        private readonly ILogSupport _logSupport;
        private readonly IApiClient _client;
        private const string TypeName = "CompanyService";

        // ----------------------------------------------------------------------
        // constructor
        // ----------------------------------------------------------------------

        public CompanyService(IApiClient client, ILogSupport logSupport)
        {
            _logSupport = logSupport;
            _client = client;
        }

        // ----------------------------------------------------------------------
        // public methods
        // ----------------------------------------------------------------------

        public async Task<bool> LoadCompanies()
        {
            // Becomes true only if both the fetch and the list conversion complete.
            var success = false;
            _logSupport.BeginMethod(TypeName, nameof(LoadCompanies));

            try
            {
                var response = await _client.CompaniesGetAsync();
                // Replacing the list rather than adding to it stops repeated loads from piling up
                // duplicate entries.
                Companies = response.Result.ToList();
                success = true;
            }
            catch (System.Exception ex)
            {
                _logSupport.LogError(ex, nameof(LoadCompanies));
            }

            // Sits after the catch, so the end marker is logged on both the success and the
            // failure path.
            _logSupport.EndMethod(TypeName, nameof(LoadCompanies));
            return success;
        }
    }
}
