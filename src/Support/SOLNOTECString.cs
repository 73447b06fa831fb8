using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace SOLNOTEC.Support
{
  /// <summary>String related helpers used by the device logic modules.</summary>
  public static class SOLNOTECString
  {
    /// <summary>Parse a time such as "HH:MM[:SS]"; null if empty or invalid.</summary>
    public static TimeSpan? toTimeSpan(string input)
    {
      if (string.IsNullOrWhiteSpace(input)) return null;
      return TimeSpan.TryParse(input.Trim(), CultureInfo.InvariantCulture, out TimeSpan result) ? result : null;
    }

    /// <summary>Decode \xHH escapes; null if an escape is malformed.</summary>
    public static string toString(string input)
    {
      if (input == null) return null;
      StringBuilder sb = new StringBuilder(input.Length);
      for (int i = 0; i < input.Length; i++)
      {
        if (input[i] == '\\' && i + 1 < input.Length && input[i + 1] == 'x')
        {
          if (i + 3 >= input.Length) return null;
          int hi = HexValue(input[i + 2]);
          int lo = HexValue(input[i + 3]);
          if (hi < 0 || lo < 0) return null;
          sb.Append((char) ((hi << 4) | lo));
          i += 3;
        }
        else
          sb.Append(input[i]);
      }
      return sb.ToString();
    }

    private static int HexValue(char hex)
    {
      if (hex >= '0' && hex <= '9') return hex - '0';
      if (hex >= 'a' && hex <= 'f') return hex - 'a' + 10;
      if (hex >= 'A' && hex <= 'F') return hex - 'A' + 10;
      return -1;
    }

    /// <summary>Convert a list of join numbers or ranges such as "1,2,4-7,10" into an int list. Invalid items are ignored.</summary>
    public static List<int> toEvents(string input)
    {
      if (input == null) return null;
      List<int> output = new List<int>();
      foreach (string token in input.TrimStart('?').Split(','))
      {
        if (string.IsNullOrWhiteSpace(token)) continue;
        string[] range = token.Split('-');
        if (range.Length > 2) continue;
        if (!short.TryParse(range[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out short begin)) continue;
        short end;
        if (range.Length == 1)
          end = begin;
        else if (!short.TryParse(range[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out end))
          continue;
        for (int i = begin; i <= end; i++)
          output.Add(i);
      }
      return output;
    }

    /// <summary>Convert a list of join numbers or ranges such as "1,2,4-7" into a list of distinct ints bounded by min/max and at most "most" items.</summary>
    public static List<int> toEvents(string input, int min, int max, int most = int.MaxValue)
    {
      if (input == null) return null;
      List<int> output = new List<int>();
      HashSet<int> seen = new HashSet<int>();
      foreach (string token in input.TrimStart('?').Split(','))
      {
        if (string.IsNullOrWhiteSpace(token)) continue;
        string[] range = token.Split('-');
        if (range.Length > 2) continue;
        if (!int.TryParse(range[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int begin))
          continue;
        int end;
        if (range.Length == 1)
          end = begin;
        else if (!int.TryParse(range[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out end))
          continue;
        for (long i = Math.Max(begin, min); i <= Math.Min(end, max) && output.Count < most; i++)
          if (seen.Add((int) i)) output.Add((int) i);
      }
      return output;
    }
  }
}
