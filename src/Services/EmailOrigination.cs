namespace ActOutlookAddIn.Services
{
    /// <summary>
    /// Values are fixed, since zero and non-zero carry meaning.
    /// </summary>
    public enum EmailOrigination : int
    {
        // Zero is outbound email, which indicates that the user is supplying the contacts
        Sent = 0,

        // Non-zero indicates that the user is to use information from the mail text to supply the contacts
        Recieved = 1
    }
}
