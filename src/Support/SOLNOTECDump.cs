using System;
using System.Text;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// Debug helpers for dumping byte data to the SIMPL# console.
    /// </summary>
    public static class SOLNOTECDump
    {
        #region Public Methods

        /// <summary>
        /// Dump a hex byte display to the console with a message lead.
        /// </summary>
        /// <example>
        /// SOLNOTECDump.Hex("PARSE <<", "\x02\x55\x00\xf8\x00\xde\x71\x03");
        /// PARSE << 02 55 00 f8 00 de 71 03
        /// </example>
        /// <param name="lead">Message to place before the hex data.</param>
        /// <param name="data">String of data to dump.</param>
        /// <returns>Hex formatted string of data.</returns>
        public static string Hex(string lead, string data)
        {
            return Hex(lead, SOLNOTECCopy.StringToBytes(data));
        }

        /// <summary>
        /// Dump a hex byte display to the console with a message lead.
        /// </summary>
        /// <example>
        /// SOLNOTECDump.Hex("PARSE <<", new byte[] { 0x02, 0x55, 0x00, 0xf8, 0x00, 0xde, 0x71, 0x03 });
        /// PARSE << 02 55 00 f8 00 de 71 03
        /// </example>
        /// <param name="lead">Message to place before the hex data.</param>
        /// <param name="data">Array of bytes to dump.</param>
        /// <returns>Hex formatted string of data.</returns>
        public static string Hex(string lead, byte[] data)
        {
            if (lead == null)
                lead = String.Empty;

            if (data == null || data.Length == 0)
                return lead;

            int lines = (data.Length + 20 - 1) / 20;
            StringBuilder builder = new StringBuilder(lead.Length + (data.Length * 3) + (lines * 2));
            builder.Append(lead);
            if (lead.Length > 0)
                builder.Append(' ');

            for (int i = 0; i < data.Length; ++i)
            {
                if (i > 0)
                {
                    // newline after each full row of 20 bytes instead of a separating space
                    builder.Append(i % 20 == 0 ? "\r\n" : " ");
                }

                builder.Append(data[i].ToString("x2"));
            }

            return builder.ToString();
        }

        #endregion
    }
}
