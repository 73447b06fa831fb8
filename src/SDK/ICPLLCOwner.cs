using Crestron.DeviceDrivers.SDK.EntityModel;

namespace SOLNOTEC.SDK
{
    /// <summary>
    /// What a device wrapper needs of the entity that owns it.
    /// </summary>
    public interface ICPLLCOwner
    {
        bool isTesting { get; }
        ReflectedAttributeDriverEntity Entity { get; }
        SOLNOTECSettings Settings { get; }
    }
}
