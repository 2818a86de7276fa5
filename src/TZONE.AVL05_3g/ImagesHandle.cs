/*
 * Reassembles a picture sent over several "$P" packets. Each Image piece is filed under its IMEI
 * and sequence number in a static map that every instance shares. Once the count of distinct
 * sequence numbers reaches TotalPackage, the pieces' bytes are joined in sequence order and
 * written as one JPEG.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TZONE.AVL05_3g.Protocols;

namespace TZONE.AVL05_3g
{
    /// <summary>
    /// Keeps the pieces of each IMEI's picture until all are in, then saves it under Images/
    /// </summary>
    public class ImagesHandle
    {
        private static readonly Dictionary<string, SortedDictionary<int, Image>> _Pictures = new Dictionary<string, SortedDictionary<int, Image>>();

        public void Handle(Image image)
        {
            SortedDictionary<int, Image> pieces;
            // A piece whose TotalPackage differs from the stored pieces' starts a new set and
            // drops the unfinished one. A repeated sequence number overwrites its earlier piece,
            // so it doesn't count twice.
            if (!_Pictures.TryGetValue(image.IMEI, out pieces) || pieces.Values.First().TotalPackage != image.TotalPackage)
                _Pictures[image.IMEI] = pieces = new SortedDictionary<int, Image>();
            pieces[image.PacketSequenceNumber] = image;
            if (pieces.Count < image.TotalPackage)
                return;
            string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Images");
            Directory.CreateDirectory(folder);
            File.WriteAllBytes(Path.Combine(folder, image.IMEI + "_" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".jpg"), pieces.Values.SelectMany(p => p.Data).ToArray());
            _Pictures.Remove(image.IMEI);
        }
    }
}
