using System;

namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// A device driver that finds devices and reports them: the callbacks a platform wires to it.
    /// </summary>
    public class SOLNOTECBaseActions : IDisposable
    {
        public Action<string> onConsole;
        public Action<string, Exception> onException;
        public Action<string> onError;
        public Action onInvalidIP;
        public Action onBegin;
        public Action onEnd;
        public Action<SOLNOTECBaseDevice> onAdd;
        public Action<SOLNOTECBaseDevice> onUpdate;

        public bool isLinked { get; set; }
        public bool isOnline { get; set; }
        public int pollingSeconds { get; set; }

        public virtual void Dispose()
        {
        }
    }
}
