/*
 * Public enum of four search keys: name, email, company, group.
 */
namespace ActOutlookAddIn.Dialogs
{
    public enum SearchBy
    {
        Name,
        Email,
        Company,
        Group
    }
}
