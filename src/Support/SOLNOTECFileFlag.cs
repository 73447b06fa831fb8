using System;
using System.IO;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// A flag that is set while a file of its name is in a folder. The folder is checked every
    /// second once started; each change of the flag is reported, the first check included.
    /// </summary>
    public class SOLNOTECFileFlag : IDisposable
    {
        /// <summary>The folder where flag files are looked for; a setting of the host.</summary>
        public static string defaultFolder = Path.Combine(Path.GetTempPath(), "SOLNOTEC");

        /// <summary>The flag file that turns logging on for every driver.</summary>
        public const string loggingFlag = "SOLNOTECLogging";

        public Action<bool> onChanged;
        public Action<string, Exception> onException;

        private readonly string path;
        private readonly object gate = new object();
        private SOLNOTECTimer timer;
        private bool flag;

        public SOLNOTECFileFlag(string folder, string name)
        {
            path = Path.Combine(folder, name);
        }

        /// <summary>Whether the flag file was there at the last check.</summary>
        public bool isSet
        {
            get { return flag; }
        }

        public void Start()
        {
            timer?.Dispose();
            timer = new SOLNOTECTimer(_ => check(), 1.0, true, true) { onException = onException };
        }

        private void check()
        {
            bool now;
            lock (gate)
            {
                now = File.Exists(path);
                if (now == flag)
                    return;
                flag = now;
            }
            onChanged?.Invoke(now);
        }

        public void Dispose()
        {
            timer?.Dispose();
        }
    }
}
