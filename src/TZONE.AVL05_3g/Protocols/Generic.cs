/*
 * Parses a "$$" frame's seven length-prefixed blocks and collects the BCD serial numbers from its
 * RFID blocks into TagList.
 */
using System.Collections.Generic;

namespace TZONE.AVL05_3g.Protocols
{
    /// <summary>
    /// "$$" location data
    /// </summary>
    public class Generic : Protocol
    {
        public List<Tag> TagList { get; private set; }

        public Generic Analysis(byte[] data)
        {
            if (!Read(data, "$$"))
                return null;
            TagList = new List<Tag>();
            // Six unread bytes follow the IMEI before the first block. A zero length skips
            // straight to the next block.
            int index = 26;
            //GPS, LBS, status, then four RFID blocks
            for (int block = 0; block < 7; block++)
            {
                int length = Word(data, index);
                index += 2;
                if (block > 2 && length > 0)
                {
                    // An RFID block holds a tag count byte, then a digit count byte, then SNs of
                    // (digits + 1) / 2 bytes each. For example, 02 07 gives two SNs of 4 bytes.
                    int digits = data[index + 1];
                    for (int i = 0; i < data[index]; i++)
                    {
                        TagList.Add(new Tag { SN = Bcd(data, index + 2 + i * ((digits + 1) / 2), digits) });
                    }
                }
                index += length;
            }
            return this;
        }
    }

    public class Tag
    {
        public string SN { get; set; }
    }
}
