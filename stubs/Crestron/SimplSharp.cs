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
    }
}

namespace Crestron.SimplSharpPro
{
    /// <summary>Placeholder: the namespace is imported, none of its types is used.</summary>
    internal static class SimplSharpProNamespace
    {
    }
}
