/*
 * Stand-in for the Crestron host's console (Crestron.SimplSharp): what it prints goes to standard
 * output, and the control-system commands answer from the stand-in's own settings.
 */
using System;

namespace Crestron.SimplSharp
{
    public static class CrestronConsole
    {
        /// <summary>Where printed lines go; standard output unless a host sets it.</summary>
        public static Action<string> output = Console.WriteLine;

        public static void PrintLine(string message)
        {
            output?.Invoke(message);
        }

        /// <summary>The control system's answer to SW4 (e.g. "sw4_version=v4.09.0014.13873"); set by a host.</summary>
        public static string firmware = string.Empty;

        /// <summary>Runs a control-system command: SW4 answers <see cref="firmware"/>; others are unknown.</summary>
        public static bool SendControlSystemCommand(string command, ref string response)
        {
            bool known = string.Equals(command, "SW4", StringComparison.OrdinalIgnoreCase);
            response = known ? firmware : string.Empty;
            return known;
        }
    }
}

namespace Crestron.SimplSharpPro
{
    /// <summary>Placeholder: the namespace is imported, none of its types is used.</summary>
    internal static class SimplSharpProNamespace
    {
    }
}
