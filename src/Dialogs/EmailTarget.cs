/*
 * Internal enum of the mail recipient fields To, BCC and CC.
 */
namespace ActOutlookAddIn.Dialogs
{
    internal enum EmailTarget
    {
        To,
        BCC,
        CC,
    }
}
