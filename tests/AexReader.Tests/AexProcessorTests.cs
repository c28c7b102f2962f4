/*
 * Checks AexProcessor's public calls against archives written by AexFile in a temporary folder.
 * Most tests read one two-image archive; others build their own for zipped thumbnails, a text
 * record, an unknown version and the 200 layout. Zipped payloads are compared after inflating them
 * with ZLibStream.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Xunit;

namespace AexReader.Tests
{
    public class AexProcessorTests : IDisposable
    {
        static readonly byte[] Sunset = B("BM sunset pixels");
        static readonly byte[] Moon = B("PNG moon pixels, moon pixels, moon pixels");
        /// <summary>
        /// xUnit makes a new instance per test, so each test gets its own temporary folder, removed
        /// by Dispose.
        /// </summary>
        readonly string _dir = Directory.CreateTempSubdirectory("aex").FullName;

        static byte[] B(string text) => Encoding.ASCII.GetBytes(text);

        static byte[] Inflate(byte[] zipped)
        {
            var inflated = new MemoryStream();
            new ZLibStream(new MemoryStream(zipped), CompressionMode.Decompress).CopyTo(inflated);
            return inflated.ToArray();
        }

        /// <summary>
        /// Every call rewrites the same a.aex. The moon image is stored zipped and lacks a small
        /// thumbnail, so one archive covers raw and zipped data and an empty slot.
        /// </summary>
        string Archive(bool aex200 = false) => AexFile.Write(Path.Combine(_dir, "a.aex"), aex200,
            new AexImage { Name = @"pics\sunset.bmp", Data = Sunset, Thumbnails = new[] { B("s1"), B("m1"), B("l1") } },
            new AexImage { Name = @"pics\moon.png", Data = Moon, Zipped = true, Thumbnails = new[] { null, B("m2"), B("l2") } });

        public void Dispose() => Directory.Delete(_dir, true);

        [Fact]
        public void GetImageCount_CountsImages()
        {
            Assert.Equal(2, AexProcessor.GetImageCount(Archive()));
        }

        [Fact]
        public void GetImageNameList_DropsFolderAndExtension()
        {
            Assert.Equal(new[] { "sunset", "moon" }, AexProcessor.GetImageNameList(Archive()));
        }

        [Fact]
        public void GetImageNameWithExtensionList_KeepsExtension()
        {
            Assert.Equal(new[] { "sunset.bmp", "moon.png" }, AexProcessor.GetImageNameWithExtensionList(Archive()));
        }

        [Fact]
        public void GetImageIDAndName_MapsIdToName()
        {
            var map = AexProcessor.GetImageIDAndName(Archive());
            // Ids start at 1, in the order the images were written.
            Assert.Equal(new Dictionary<int, string> { [1] = "sunset.bmp", [2] = "moon.png" }, map);
        }

        [Fact]
        public void GetImageRecordList_GivesNameIdAndPackagedSize()
        {
            var record = AexProcessor.GetImageRecordList(Archive())[0];
            // Sunset is stored unzipped, so its packaged size equals its own length.
            Assert.Equal(("sunset.bmp", 1, (uint)Sunset.Length), (record.Name, record.Index, record.SizeInBytes));
        }

        [Fact]
        public void ExtractImage_WritesRawAndInflatedImages()
        {
            string path = Archive(), raw = Path.Combine(_dir, "sunset.bmp"), zipped = Path.Combine(_dir, "moon.png");
            Assert.True(AexProcessor.ExtractImage(path, 1, raw));
            // Image 2 is stored zipped; the file written must hold the inflated Moon bytes.
            Assert.True(AexProcessor.ExtractImage(path, 2, zipped));
            Assert.Equal(Sunset, File.ReadAllBytes(raw));
            Assert.Equal(Moon, File.ReadAllBytes(zipped));
        }

        [Fact]
        public void ExtractImage_ReturnsFalseWhenDestinationCannotBeWritten()
        {
            // The missing subfolder is not created, and the failure comes back as false rather
            // than an exception.
            Assert.False(AexProcessor.ExtractImage(Archive(), 1, Path.Combine(_dir, "missing", "sunset.bmp")));
        }

        [Fact]
        public void ExtractThumbnailData_GivesThumbnailOrNullWhereNone()
        {
            string path = Archive();
            // Slot 1 is the medium thumbnail; image 2 has none in slot 0, which gives null.
            Assert.Equal(B("m2"), AexProcessor.ExtractThumbnailData(path, 2, 1));
            Assert.Null(AexProcessor.ExtractThumbnailData(path, 2, 0));
        }

        [Fact]
        public void ExtractAllImages_HandsOnImagesAsStored()
        {
            var got = new List<(string, bool, byte[])>();
            AexProcessor.ExtractAllImages(Archive(), (name, zipped, data) => { got.Add((name, zipped, data)); return true; });

            // The callback gets the stored bytes, so Moon's must still be inflated here to
            // compare.
            Assert.Equal(new[] { ("sunset.bmp", false, Sunset) }, got.Take(1));
            Assert.Equal(("moon.png", true), (got[1].Item1, got[1].Item2));
            Assert.Equal(Moon, Inflate(got[1].Item3));
        }

        [Fact]
        public void ExtractAllThumbnails_HandsOnLargeThumbnails()
        {
            var got = new List<(string, bool, byte[])>();
            AexProcessor.ExtractAllThumbnails(Archive(), (name, zipped, data) => { got.Add((name, zipped, data)); return true; });
            // Only slot 2 is handed on, with the zipped flag false because neither image has
            // zipped thumbnails.
            Assert.Equal(new[] { ("sunset.bmp", false, B("l1")), ("moon.png", false, B("l2")) }, got);

            string zipped = AexFile.Write(Path.Combine(_dir, "z.aex"), false,
                new AexImage { Name = @"pics\moon.png", Data = Moon, ZippedThumbnails = true, Thumbnails = new[] { null, null, B("l2") } });
            // got still holds the two earlier entries, so this archive's thumbnail lands at index
            // 2.
            AexProcessor.ExtractAllThumbnails(zipped, (name, isZipped, data) => { got.Add((name, isZipped, data)); return true; });
            Assert.Equal(("moon.png", true), (got[2].Item1, got[2].Item2));
            Assert.Equal(B("l2"), Inflate(got[2].Item3));
        }

        [Fact]
        public void ExtractAll_RefusesMissingFileOrNullDumpMethod()
        {
            Func<string, bool, byte[], bool> dump = (name, zipped, data) => true;
            string missing = Path.Combine(_dir, "missing.aex"), path = Archive();
            Assert.Throws<NotSupportedException>(() => AexProcessor.ExtractAllImages(missing, dump));
            Assert.Throws<NotSupportedException>(() => AexProcessor.ExtractAllThumbnails(missing, dump));
            // Both a missing archive and a null callback raise NotSupportedException from both
            // methods.
            Assert.Throws<NotSupportedException>(() => AexProcessor.ExtractAllImages(path, null));
            Assert.Throws<NotSupportedException>(() => AexProcessor.ExtractAllThumbnails(path, null));
        }

        [Fact]
        public void GetContenttextData_ReadsRecord()
        {
            // The text record: an int size, then UTF-16 fields of 128, 512, 16 and 32 bytes, 692
            // bytes in all, stored as an unzipped image.
            var record = new MemoryStream();
            record.Write(BitConverter.GetBytes(1234));
            record.Write(AexFile.Fixed("notes.txt", 128));
            record.Write(AexFile.Fixed(@"\docs\notes", 512));
            record.Write(AexFile.Fixed("markdown", 16)); // fills its field, with no terminating null
            record.Write(AexFile.Fixed("Notes", 32));
            string path = AexFile.Write(Path.Combine(_dir, "c.aex"), false, new AexImage { Name = @"docs\notes.txt", Data = record.ToArray() });

            var ctd = AexProcessor.GetContenttextData(path, 1);
            // The leading backslash of the stored path does not come back, and the full 16-byte
            // type still reads as markdown.
            Assert.Equal((1234, "notes.txt", @"docs\notes", "markdown", "Notes"), (ctd.size, ctd.fileName, ctd.path, ctd.type, ctd.lable));
        }

        [Fact]
        public void Enumerate_HandsOnNamesThumbnailsAndInflatedData()
        {
            var names = new List<string>();
            var thumbs = new List<byte[]>();
            var data = new List<byte[]>();
            // Names arrive without extension, thumbnails for all three slots including null for
            // the missing one, and data already inflated.
            AexProcessor.Enumerate(Archive(), new AexProcessor.EnumerateContext
            {
                GotName = (id, name) => names.Add(id + name),
                GotThumbnail = (id, index, thumb) => thumbs.Add(thumb),
                GotData = (id, bytes) => data.Add(bytes),
            });

            Assert.Equal(new[] { "1sunset", "2moon" }, names);
            Assert.Equal(new[] { B("s1"), B("m1"), B("l1"), null, B("m2"), B("l2") }, thumbs);
            Assert.Equal(new[] { Sunset, Moon }, data);
        }

        [Fact]
        public void Enumerate_CallsNothingWithoutPathContextOrHandlers()
        {
            int calls = 0;
            var ctx = new AexProcessor.EnumerateContext { GotName = (id, name) => calls++ };
            // An empty path, a null context and a missing file must each be passed over; the last
            // uses an empty context, so only the first would count a call.
            AexProcessor.Enumerate("", ctx);
            AexProcessor.Enumerate(Archive(), null);
            AexProcessor.Enumerate(Path.Combine(_dir, "missing.aex"), new AexProcessor.EnumerateContext());
            Assert.Equal(0, calls);
        }

        [Fact]
        public void Open_RefusesUnknownVersionAndReadsAex200()
        {
            string unknown = Path.Combine(_dir, "unknown.aex");
            // A file of 64 zero bytes is not a known version and must be refused.
            File.WriteAllBytes(unknown, new byte[64]);
            Assert.ThrowsAny<Exception>(() => AexProcessor.GetImageCount(unknown));
            // Opening with FileShare.None throws if any handle to the file is still open.
            File.Open(unknown, FileMode.Open, FileAccess.ReadWrite, FileShare.None).Dispose(); // the refused archive was closed

            string path = Archive(aex200: true);
            Assert.Equal(new[] { "sunset", "moon" }, AexProcessor.GetImageNameList(path));
            // In the 200 layout slot 1 still works but slot 2 gives null, as its table has no
            // large-thumbnail offset.
            Assert.Equal(B("m1"), AexProcessor.ExtractThumbnailData(path, 1, 1));
            Assert.Null(AexProcessor.ExtractThumbnailData(path, 1, 2));
        }
    }
}
