using System;

namespace TZONE.AVL05_3g.Protocols
{
    /// <summary>
    /// "$P" alarm picture: one packet's piece of the JPEG
    /// </summary>
    public class Image : Protocol
    {
        public int TotalPackage { get; private set; }
        public int PacketSequenceNumber { get; private set; }
        public byte[] Data { get; private set; }

        public Image Analysis(byte[] data)
        {
            if (!Read(data, "$P"))
                return null;
            TotalPackage = Word(data, 26);
            PacketSequenceNumber = Word(data, 28);
            //up to the packet index, CRC and stop bits
            Data = new byte[data.Length - 36];
            // Data runs from offset 30 to six bytes before the end, so 30 + 6 = 36; a 36-byte
            // frame gives an empty piece.
            Array.Copy(data, 30, Data, 0, Data.Length);
            return this;
        }
    }
}
