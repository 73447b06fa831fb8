namespace SOLNOTEC.SDK.Definitions
{
    /// <summary>
    /// What happened on a lock; a lock entity offers one event of each.
    /// </summary>
    public enum LockEventType
    {
        Locked,
        Unlocked
    }
}
