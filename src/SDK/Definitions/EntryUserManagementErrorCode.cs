namespace SOLNOTEC.SDK.Definitions
{
    /// <summary>
    /// The outcome of adding a user.
    /// </summary>
    public enum EntryUserManagementErrorCode
    {
        None,
        Failed
    }
}
