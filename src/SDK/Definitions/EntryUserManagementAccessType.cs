namespace SOLNOTEC.SDK.Definitions
{
    /// <summary>
    /// When a user's schedule lets them in: always, on a weekly access time, or within a time interval.
    /// </summary>
    public enum EntryUserManagementAccessType
    {
        Always,
        WeeklyAccessTime,
        TimeInterval
    }
}
