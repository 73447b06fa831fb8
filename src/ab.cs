/*
 * Stand-in for the hidden-string table: it returns the id as text. No table, no decoding.
 */
internal static class ab
{
    internal static string jt(int id) { return id.ToString(System.Globalization.CultureInfo.InvariantCulture); }
}
