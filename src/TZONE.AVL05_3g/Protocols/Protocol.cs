using System;
using System.Text;

namespace TZONE.AVL05_3g.Protocols
{
    /// <summary>
    /// The TZ frame that every protocol shares: start bits, length, protocol number and IMEI
    /// </summary>
    public abstract class Protocol
    {
        public string IMEI { get; private set; }

        /// <summary>
        /// Reads the frame's head; false when the bytes are not one whole frame of this protocol
        /// </summary>
        protected bool Read(byte[] data, string header)
        {
            // The length word is the frame length minus start bits, itself and stop bits: 158 for
            // a 164-byte frame.
            if (Encoding.ASCII.GetString(data, 0, 2) != "TZ" || Encoding.ASCII.GetString(data, 4, 2) != header || Word(data, 2) != data.Length - 6)
                return false;
            IMEI = Bcd(data, 12, 15);
            return true;
        }

        protected static int Word(byte[] data, int index)
        {
            // Big-endian unsigned, 0 to 65535.
            return data[index] << 8 | data[index + 1];
        }

        /// <summary>
        /// BCD digits; an odd number of digits has a leading padding 0
        /// </summary>
        protected static string Bcd(byte[] data, int index, int digits)
        {
            // The pad nibble is dropped: 01 23 45 67 read as 7 digits gives 1234567.
            return BitConverter.ToString(data, index, (digits + 1) / 2).Replace("-", "").Substring(digits % 2);
        }
    }
}
