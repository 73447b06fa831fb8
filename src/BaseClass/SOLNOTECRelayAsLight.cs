namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// A relay shown as a light: on/off only. sync takes the relay's state; switching the light
    /// switches the relay.
    /// </summary>
    public class SOLNOTECRelayAsLight : SOLNOTECLightDevice
    {
        public readonly SOLNOTECRelayDevice Relay;

        public SOLNOTECRelayAsLight(SOLNOTECRelayDevice relay)
        {
            Relay = relay;
            ID = relay.ID;
            Name = relay.Name;
            hasPolling = relay.hasPolling;
            sync();
        }

        public override void sync()
        {
            onConsole?.Invoke($"{Name}.sync");
            isOn = Relay.isOn;
            isAvailable = Relay.isAvailable;
        }

        public override void setOn(bool on)
        {
            onConsole?.Invoke($"{Name}.setOn({on})");
            if (on) Relay.close(); else Relay.open();
            sync();
        }

        public override void pollingUpdate()
        {
            Relay.pollingUpdate();
        }
    }
}
