namespace SOLNOTEC.SDK
{
    /// <summary>
    /// Messages the drivers show the installer.
    /// </summary>
    public static class IM
    {
        public static class DaikinOne
        {
            public const string DEVICE_UNSUPPORTED = "Enter thermostat IPv4 addresses (a.b.c.d or a.b.c.d:port) separated by commas, or leave empty to find them on the network.";
        }
    }
}
