using System;

namespace KeyAuth
{
    /// <summary>Text encodings the licence protocol uses.</summary>
    public static class encryption
    {
        /// <summary>Hex text ("0aff…") to bytes. Throws FormatException on an odd length or a non-hex digit.</summary>
        public static byte[] str_to_byte_arr(string hex)
        {
            if (hex == null) throw new ArgumentNullException(nameof(hex));
            if (hex.Length % 2 != 0) throw new FormatException("Hex text must have an even length.");
            var bytes = new byte[hex.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
            {
                bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            }
            return bytes;
        }
    }
}
