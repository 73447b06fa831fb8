using Crestron.DeviceDrivers.SDK.EntityModel;

namespace SOLNOTEC.SDK
{
    /// <summary>
    /// An event an entity offers the host; Trigger raises it.
    /// </summary>
    public class SOLNOTECEvent
    {
        private readonly ReflectedAttributeDriverEntity owner;

        public SOLNOTECEvent(ReflectedAttributeDriverEntity owner, string name)
        {
            this.owner = owner;
            Name = name;
            owner.EventCounts[name] = 0;
        }

        public string Name { get; }

        public void Trigger()
        {
            owner.RaiseEvent(Name);
        }
    }
}
