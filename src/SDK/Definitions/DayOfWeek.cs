namespace SOLNOTEC.SDK.Definitions
{
    /// <summary>
    /// The days of a weekly access time (the data types' own, not System.DayOfWeek).
    /// </summary>
    public enum DayOfWeek
    {
        Sunday,
        Monday,
        Tuesday,
        Wednesday,
        Thursday,
        Friday,
        Saturday
    }
}
