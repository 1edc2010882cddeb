/*
 * View modes: Unset (0), EmailCompose (1) and ContactPicker (2).
 */
namespace ActOutlookAddIn.Dialogs
{
    public enum ViewMode
    {
        Unset = 0x00,
        EmailCompose = 0x01,
        ContactPicker = 0x02
    }
}
