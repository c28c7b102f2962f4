/*
 * Builds AEX archives for the tests. Image blocks are assembled in memory first, since the header
 * needs the total file length and each block's absolute offset. The file is then written as
 * header, one table entry per image, and body.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace AexReader.Tests
{
    // Writes a small AEX archive in the layout that AexProcessor reads (little-endian).
    public class AexImage
    {
        public string Name;
        public byte[] Data;
        public bool Zipped;
        public bool ZippedThumbnails;
        public byte[][] Thumbnails = new byte[3][]; // small, medium, large; null for none
    }

    public static class AexFile
    {
        static readonly Guid Aex200 = new Guid("ff33554e-4045-4099-82a8-ddf3a5fe75f8");
        static readonly Guid Aex201 = new Guid("dcd6d58e-d2d8-499a-acdc-ca98eb34b9c1");

        public static string Write(string path, bool aex200, params AexImage[] images)
        {
            // The header is 48 bytes, 52 in the 200 layout; with two images in the 201 layout the
            // body starts at 48 + 2 * 532 = 1112.
            uint tableStart = aex200 ? 52u : 48u, bodyStart = tableStart + (uint)images.Length * (aex200 ? 528u : 532u);
            var body = new MemoryStream();
            var w = new BinaryWriter(body);
            var offsets = new uint[images.Length, 4];
            uint thumbCount = 0;
            // Absolute file offset of the next body byte; the body directly follows the table.
            uint Here() => bodyStart + (uint)body.Length;
            for (int i = 0; i < images.Length; i++)
            {
                for (int t = 0; t < 3; t++)
                {
                    byte[] thumb = images[i].Thumbnails[t];
                    if (thumb == null)
                        continue;
                    if (images[i].ZippedThumbnails)
                        thumb = Zip(thumb);
                    // Absent thumbnails keep offset 0 in the table.
                    offsets[i, t] = Here();
                    thumbCount++;
                    // Header of five uints: size including these 20 bytes, image id, 1, zipped
                    // flag, slot.
                    w.Write((uint)thumb.Length + 20); w.Write((uint)(i + 1)); w.Write(1); w.Write(images[i].ZippedThumbnails ? 1 : 0); w.Write(t); w.Write(thumb);
                }
                byte[] payload = images[i].Data;
                if (images[i].Zipped)
                    payload = Zip(payload);
                offsets[i, 3] = Here();
                w.Write((uint)payload.Length + 12); w.Write(1); w.Write(images[i].Zipped ? 1 : 0); w.Write(images[i].Data.Length); w.Write(payload);
            }

            var file = new BinaryWriter(File.Create(path));
            if (aex200)
                file.Write(0);
            file.Write((aex200 ? Aex200 : Aex201).ToByteArray());
            // Total file length, known only once the body is complete.
            file.Write(Here());
            file.Write((uint)images.Length);
            file.Write(bodyStart);
            // First image's data offset, so at least one image is required.
            file.Write(offsets[0, 3]);
            file.Write((uint)images.Length); file.Write(tableStart);
            file.Write(thumbCount); file.Write(bodyStart);
            for (int i = 0; i < images.Length; i++)
            {
                file.Write((uint)(i + 1));
                file.Write(Fixed(images[i].Name, 512));
                // The 200 layout omits the large-thumbnail offset, so its large thumbnails are
                // unreachable.
                file.Write(offsets[i, 0]); file.Write(offsets[i, 1]); file.Write(offsets[i, 3]);
                if (!aex200)
                    file.Write(offsets[i, 2]);
            }
            file.Write(body.ToArray());
            file.Close();
            return path;
        }

        static byte[] Zip(byte[] data)
        {
            var zipped = new MemoryStream();
            // Disposing writes the zlib trailer; ToArray still works on the closed MemoryStream.
            using (var z = new ZLibStream(zipped, CompressionLevel.Optimal))
                z.Write(data);
            return zipped.ToArray();
        }

        // A UTF-16 string in a zero-padded field of the given byte count.
        public static byte[] Fixed(string text, int bytes)
        {
            // Text over half the field's byte count makes GetBytes throw.
            var field = new byte[bytes];
            Encoding.Unicode.GetBytes(text, 0, text.Length, field, 0);
            return field;
        }
    }
}
