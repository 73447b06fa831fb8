namespace SOLNOTEC.Basic
{
    /// <summary>
    /// Hidden strings: each constant holds its own name. No table, no decoding.
    /// </summary>
    public static class SOLNOTECDefine
    {
        public const string DEVICE_DEFINE_042 = nameof(DEVICE_DEFINE_042);
        public const string DEVICE_DEFINE_043 = nameof(DEVICE_DEFINE_043);
        public const string DEVICE_DEFINE_050 = nameof(DEVICE_DEFINE_050);
    }
}
