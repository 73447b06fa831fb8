using System;
using System.Text;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// Byte copy for the SimplSharp platform, 16 bit to 8 bit copying and vice versa.
    /// </summary>
    public static class SOLNOTECCopy
    {
        #region Public Methods

        /// <summary>
        /// Convert bytes to a string of text without codepage encoding.
        /// Each byte becomes one character.
        /// </summary>
        /// <param name="data">Data bytes.</param>
        /// <returns>Text data.</returns>
        public static string BytesToString(byte[] data)
        {
            if (data == null)
                return String.Empty;

            char[] pChars = new char[data.Length];

            for (int i = 0; i < data.Length; ++i)
                pChars[i] = (char)data[i];

            return new string(pChars);
        }

        /// <summary>
        /// Convert text data to bytes without codepage encoding.
        /// Characters are truncated to 8 bits, extended characters data is not preserved.
        /// </summary>
        /// <param name="data">Text data.</param>
        /// <returns>Data bytes.</returns>
        public static byte[] StringToBytes(string data)
        {
            if (data == null)
                return new byte[0];

            byte[] bytes = new byte[data.Length];

            for (int i = 0; i < data.Length; ++i)
                bytes[i] = (byte)data[i];

            return bytes;
        }

        /// <summary>
        /// Convert escaped hex codes in the text data to binary values without any codepage encoding.
        /// </summary>
        /// <param name="input">Text data.</param>
        /// <returns>Processed text.</returns>
        public static string ToBinaryString(string input)
        {
            if (String.IsNullOrEmpty(input))
                return String.Empty;

            StringBuilder builder = new StringBuilder(input.Length);

            for (int i = 0; i < input.Length; ++i)
            {
                if (input[i] == '\\' && i + 3 < input.Length && input[i + 1] == 'x')
                {
                    int high = HexNibble(input[i + 2]);
                    int low = HexNibble(input[i + 3]);

                    if (high >= 0 && low >= 0)
                    {
                        builder.Append((char)((high << 4) | low));
                        i += 3;
                        continue;
                    }
                }

                builder.Append(input[i]);
            }

            return builder.ToString();
        }

        #endregion

        #region Private Methods

        private static int HexNibble(char c)
        {
            if (c >= '0' && c <= '9')
                return c - '0';

            if (c >= 'a' && c <= 'f')
                return c - 'a' + 10;

            if (c >= 'A' && c <= 'F')
                return c - 'A' + 10;

            return -1;
        }

        #endregion
    }
}
