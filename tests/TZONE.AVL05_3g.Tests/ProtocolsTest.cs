/*
 * Checks the frame parsers and picture reassembly against a recorded capture and against frames
 * built by Frame. Generic must yield the IMEI and every tag in each RFID block. Analysis must
 * return null for a cut frame, another protocol's frame or a wrong start. ImagesHandle must save
 * pieces arriving out of order as one file, and only once all are in.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using TZONE.AVL05_3g.Protocols;
using Xunit;

namespace TZONE.AVL05_3g.Tests
{
    public class ProtocolsTest
    {
        //the real capture of ../shared/protocol.md: 20 tags in the fourth RFID block
        private const string Capture = "545A009E2424010A0205000008637710225481290F010F081E33000000000010A0C000310E35000005840000000000000000000000000066140A00140612200010001511001406101000140612490014061308001015006400051400170014061012000000050200140612470000000504001406100700140612510014061260001015012000000005080014061252001406130900101501410000000506000853A40D0A";

        /// <summary>
        /// A TZ frame around a protocol's body, as the tracker sends it (the CRC is not read)
        /// </summary>
        private static byte[] Frame(string protocol, string body)
        {
            // The fixed bytes put the IMEI BCD 0863771022548129 at frame bytes 12 to 19. The four
            // trailing bytes plus 0D0A are the six bytes that Image leaves off the end of its
            // Data.
            string inner = Convert.ToHexString(Encoding.ASCII.GetBytes(protocol)) + "010A0205000008637710225481290F010F081E33" + body + "00010000";
            // The length word counts only the inner bytes, which is what Read compares with
            // data.Length - 6.
            return Convert.FromHexString("545A" + (inner.Length / 2).ToString("X4") + inner + "0D0A");
        }

        [Fact]
        public void GenericReadsImeiAndTagsOfEveryRfidBlock()
        {
            var capture = new Generic().Analysis(Convert.FromHexString(Capture));
            Assert.Equal("863771022548129", capture.IMEI);
            Assert.Equal(20, capture.TagList.Count);
            Assert.Equal("0014061220", capture.TagList[0].SN);
            Assert.Equal("0000000506", capture.TagList[19].SN);
            //GPS, LBS, status, RFID 1 (two SNs of 7 digits), RFID 2, RFID 3 (one of 10), RFID 4
            var obj = new Generic().Analysis(Frame("$$", "0002AAAA00000000" + "000A02070123456700000001" + "0000" + "0007010A0014061220" + "0000"));
            // The 7-digit SNs lose their leading padding nibble (01234567 gives 1234567), while
            // the 10-digit one keeps every digit.
            Assert.Equal(new[] { "1234567", "0000001", "0014061220" }, obj.TagList.Select(t => t.SN));
        }

        [Fact]
        public void AnalysisIsNullForBytesThatAreNotOneWholeFrameOfItsProtocol()
        {
            byte[] capture = Convert.FromHexString(Capture);
            // A 100-byte cut no longer matches its length word, the whole capture is "$$" rather
            // than "$P", and 'X' breaks the TZ start.
            Assert.Null(new Generic().Analysis(capture.Take(100).ToArray()));
            Assert.Null(new Image().Analysis(capture));
            capture[0] = (byte)'X';
            Assert.Null(new Generic().Analysis(capture));
        }

        [Fact]
        public void PiecesInAnyOrderAreSavedAsOnePicture()
        {
            string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Images");
            if (Directory.Exists(folder))
                Directory.Delete(folder, true);
            Directory.CreateDirectory(folder);
            //a piece left of an earlier picture of 4 packets
            new ImagesHandle().Handle(new Image().Analysis(Frame("$P", "00040003DEAD")));
            // These are three pieces of one picture, given in the order 2, 1, 3. The first one's
            // TotalPackage of 3 differs from the stale piece's 4, so the DEAD bytes are dropped.
            string[] bodies = { "0003000200104A46", "00030001FFD8FFE0", "00030003494600FFD9" };
            string[] numbers = { "2/3", "1/3", "3/3" };
            for (int i = 0; i < 3; i++)
            {
                // No file may appear before the third piece arrives. Each new ImagesHandle sees
                // the pieces stored by the earlier ones because the map is static.
                Assert.Empty(Directory.GetFiles(folder));
                var obj = new Image().Analysis(Frame("$P", bodies[i]));
                Assert.Equal(numbers[i], obj.PacketSequenceNumber + "/" + obj.TotalPackage);
                new ImagesHandle().Handle(obj);
            }
            string file = Directory.GetFiles(folder).Single();
            Assert.Matches(@"863771022548129_\d{14}\.jpg$", file);
            // The sorted map joins the bodies in the order 1, 2, 3: FFD8FFE0, then 00104A46, then
            // 494600FFD9.
            Assert.Equal(Convert.FromHexString("FFD8FFE000104A46494600FFD9"), File.ReadAllBytes(file));
        }
    }
}
