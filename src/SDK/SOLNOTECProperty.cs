using Crestron.DeviceDrivers.SDK.EntityModel;

namespace SOLNOTEC.SDK
{
    /// <summary>
    /// A property of a paired device that the host shows: setting Value shows the new value.
    /// </summary>
    public class SOLNOTECProperty<T>
    {
        public readonly string Name;
        private readonly ReflectedAttributeDriverEntity owner;
        private T value;

        public SOLNOTECProperty(ReflectedAttributeDriverEntity owner, string name, T value)
        {
            this.owner = owner;
            Name = name;
            Value = value;
        }

        public T Value
        {
            get { return value; }
            set
            {
                this.value = value;
                owner.SetPropertyValue(Name, value);
            }
        }
    }
}
