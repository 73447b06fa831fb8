namespace SOLNOTEC.SDK.Definitions
{
    /// <summary>
    /// How the host shows a paired device.
    /// </summary>
    public enum DeviceUxCategory
    {
        Other,
        Hvac,
        Sensor,
        Shade,
        Fan,
        Fireplace,
        Outlet,
        Lock,
        Light
    }
}
