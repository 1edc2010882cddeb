/*
 * Contract exposing a settable company list and an async loader reporting success.
 */
using Act.WebAPI.Contracts;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ActOutlookAddIn.Services
{
    public interface ICompanyService
    {
        List<Company> Companies { get; set; }

        Task<bool> LoadCompanies();
    }
}
