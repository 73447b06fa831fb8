using System;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// A debug logger: while started, each logged message goes to its display.
    /// </summary>
    public class SOLNOTECLogger
    {
        /// <summary>Where logged messages are shown; the owner sets it.</summary>
        public Action<string> displayMessage;

        private volatile bool running;

        public void Start()
        {
            running = true;
        }

        public void Stop()
        {
            running = false;
        }

        /// <summary>Shows the message while the logger runs; dropped otherwise.</summary>
        public void Log(string message)
        {
            if (running)
                displayMessage?.Invoke(message);
        }
    }
}
