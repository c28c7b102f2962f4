/*
 * Reads images, thumbnails and text fields from an archive file through one FileStream that stays
 * open for the life of a processor. The private constructor opens the file and parses its headers;
 * each public static method builds a processor in a using block, runs one query and disposes it,
 * which closes the file. The header's version GUID, found at offset 4 for the 2.0 layout or at
 * offset 0 for the 2.1 layout, fixes the size of every name record and decides whether a
 * large-thumbnail offset exists. Each per-image read starts in ReadImageRecord, which seeks to a
 * record chosen by a 1-based index. The image, thumbnail and text readers then seek to absolute
 * offsets held in that record, so every method repositions the shared stream before it reads.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Diagnostics;
using zlib;

namespace AexReader
{
    public class AexProcessor : IDisposable
    {
        /// <summary>
        /// Opens the file and parses its headers. Any failure closes the stream before the
        /// exception is rethrown, so an instance that failed to build never keeps the file open. A
        /// false result from Open becomes a plain Exception with no message.
        /// </summary>
        private AexProcessor(string path)
        {
            try
            {
                if (Open(path) == false)
                {
                    throw new Exception();
                }
            }
            catch
            {
                this.Cleanup();
                throw;
            }
        }

        #region public static interface

        /// <summary>
        /// Bundles optional callbacks; Enumerate calls each one that is not null, once for every
        /// image.
        /// </summary>
        public class EnumerateContext
        {
            // Delegate for handling name records.
            // Note that images are 1-based! So the first image is id 1.
            public delegate void NameRecordHandler(int id, string name);
            /// <summary>
            /// Receives the text between the first backslash and the last dot of the stored name,
            /// as GetImageName returns it.
            /// </summary>
            public NameRecordHandler GotName;

            // Delegate for handling thumbnail records.
            public delegate void ThumbnailHandler(int id, int thumbnailIndex, byte[] thumbnail);

            /// <summary>
            /// Called three times per image, once for each thumbnail size; thumbnail is null when
            /// the record has no offset for that size.
            /// </summary>
            public ThumbnailHandler GotThumbnail;

            // Delegate for handling image data records.
            public delegate void DataHandler(int id, byte[] data);
            /// <summary>
            /// Receives inflated bytes when the image is stored zipped.
            /// </summary>
            public DataHandler GotData;
        }

        // Note that images are 1-based! So the first image is id 1.
        public static void Enumerate(string path, EnumerateContext ctx)
        {
            // A null or empty path, or a null context, returns quietly instead of throwing.
            if (string.IsNullOrEmpty(path))
                return;
            if (ctx == null)
                return;
            // With no handler set, the file is never opened.
            if (ctx.GotName == null && ctx.GotThumbnail == null && ctx.GotData == null)
                return;

            // Each handler group makes its own pass over the images. All names arrive before any
            // thumbnail, and all thumbnails before any data; with all three handlers set, every
            // record is read three times.
            using (AexProcessor aep = new AexProcessor(path))
            {
                if (ctx.GotName != null)
                {
                    for (int i = 1; i <= aep.GetImageCount(); ++i)
                    {
                        ctx.GotName(i, aep.GetImageName(i));
                    }
                }
                if (ctx.GotThumbnail != null)
                {
                    for (int i = 1; i <= aep.GetImageCount(); ++i)
                    {
                        // TI_COUNT is 3, so j takes the values 0, 1 and 2 for the small, medium
                        // and large thumbnails.
                        for (int j = 0; j < (int)THUMB_INDEX.TI_COUNT; ++j)
                        {
                            ctx.GotThumbnail(i, j, aep.GetThumbnailData(i, j));
                        }
                    }
                }
                if (ctx.GotData != null)
                {
                    for (int i = 1; i <= aep.GetImageCount(); ++i)
                    {
                        ctx.GotData(i, aep.GetImageData(i));
                    }
                }
            }
        }

        // You supply the output path in the dumpMethod, since naming is your responsibility (it delegates to you)
        public static void ExtractAllImages(string laxAexPath, Func<string /*imageName*/, bool /*isZipped*/, byte[] /*imageData*/, bool> dumpMethod)
        {
            // A missing file throws NotSupportedException here, before the constructor's
            // message-less failure could happen.
            if (!File.Exists(laxAexPath))
            {
                throw new NotSupportedException("The source path does not exist");
            }
            if (dumpMethod == null)
            {
                throw new NotSupportedException("The dumpMethod can't be null");
            }

            using (AexProcessor aep = new AexProcessor(laxAexPath))
            {
                for (int i = 1; i <= aep.GetImageCount(); ++i)
                {
                    bool isZipped = false;
                    // keepZipped returns the stored bytes without inflating them, and isZipped
                    // tells the callback whether those bytes are still deflate-compressed. The
                    // loop carries on whatever the callback returns.
                    var imageBytes = aep.GetImageData(i, keepZipped: true, isZipped: out isZipped);

                    // The name handed over is everything after the first backslash, extension
                    // included.
                    dumpMethod(aep.GetImageNameWithExtension(i), isZipped, imageBytes);
                }
            }
        }

        // You supply the output path in the dumpMethod, since naming is your responsibility (it delegates to you)
        public static void ExtractAllThumbnails(string laxAexPath, Func<string /*imageName*/, bool /*isZipped*/, byte[] /*imageData*/, bool> dumpMethod)
        {
            if (!File.Exists(laxAexPath))
            {
                throw new NotSupportedException("The source path does not exist");
            }
            if (dumpMethod == null)
            {
                throw new NotSupportedException("The dumpMethod can't be null");
            }

            using (AexProcessor aep = new AexProcessor(laxAexPath))
            {
                for (int i = 1; i <= aep.GetImageCount(); ++i)
                {
                    bool isZipped = false;
                    // Only the large thumbnail is taken. For 2.0 files its offset is
                    // UInt32.MaxValue, so every thumbBytes is null and isZipped stays false.
                    var thumbBytes = aep.GetThumbnailData(i, (int)THUMB_INDEX.TI_LARGE, out isZipped);

                    dumpMethod(aep.GetImageNameWithExtension(i), isZipped, thumbBytes);
                }
            }
        }

        /// <summary>
        /// A file with zero images fails in the constructor, so a successful call never returns 0.
        /// </summary>
        public static int GetImageCount(string path)
        {
            int iRet = 0;

            using (AexProcessor aep = new AexProcessor(path))
            {
                iRet = aep.GetImageCount();
            }

            return iRet;
        }

        /// <summary>
        /// Names lose their folder part and extension. GetImageName throws when a name lacks a
        /// backslash or a dot, so one malformed name fails the whole list.
        /// </summary>
        public static List<string> GetImageNameList(string path)
        {
            var listRet = new List<string>();

            using (AexProcessor aep = new AexProcessor(path))
            {
                int iCount = aep.GetImageCount();

                for (int iIndex = 1; iIndex <= iCount; ++iIndex)
                {
                    string strName = aep.GetImageName(iIndex);

                    listRet.Add(strName);
                }

            }

            return listRet;
        }

        public static List<string> GetImageNameWithExtensionList(string path)
        {
            var listRet = new List<string>();

            using (AexProcessor aep = new AexProcessor(path))
            {
                int iCount = aep.GetImageCount();

                for (int iIndex = 1; iIndex <= iCount; ++iIndex)
                {
                    string strName = aep.GetImageNameWithExtension(iIndex);

                    listRet.Add(strName);
                }
            }

            return listRet;
        }

        /// <summary>
        /// Returns everything after the first backslash. For "a\b.png", start is 1 and the length
        /// is 7, so Substring(2, 5) gives "b.png". A name with no backslash throws.
        /// </summary>
        private string GetImageNameWithExtension(int index)
        {
            var imageRecord = this.ReadImageRecord(index);
            string name = imageRecord.m_wszOrgImageName;

            int iStartPosition = name.IndexOf('\\');
            int iEndPosition = name.Length;

            if (-1 == iStartPosition)
            {
                throw new Exception();
            }

            return name.Substring(iStartPosition + 1, iEndPosition - iStartPosition - 1);
        }

        /// <summary>
        /// Keys are the image ids stored in the records, not the 1-based record positions.
        /// </summary>
        public static Dictionary<int, string> GetImageIDAndName(string path)
        {
            var dictRet = new Dictionary<int, string>();

            using (AexProcessor aep = new AexProcessor(path))
            {
                // Dictionary.Add throws ArgumentException if two records carry the same id.
                dictRet = aep.GetIdNameList();
            }

            return dictRet;
        }

        public static List<ImageRecord> GetImageRecordList(string path)
        {
            List<ImageRecord> list = null;

            using (AexProcessor aep = new AexProcessor(path))
            {
                list = aep.GetImageRecordList();
            }

            return list;
        }

        /// <summary>
        /// Same name cut as GetImageNameWithExtension but without the backslash check. IndexOf then
        /// returns -1, so Substring(0, length) keeps the whole name: "photo.jpg" stays "photo.jpg".
        /// </summary>
        private List<ImageRecord> GetImageRecordList()
        {
            var result = new List<ImageRecord>();

            int iCount = this.GetImageCount();

            for (int iIndex = 1; iIndex <= iCount; iIndex++)
            {
                //Get the record by current index
                var record = this.ReadImageRecord(iIndex);
                string name = record.m_wszOrgImageName;

                int iStartPosition = name.IndexOf('\\');
                int iEndPosition = name.Length;

                var imageName = name.Substring(iStartPosition + 1, iEndPosition - iStartPosition - 1);

                // Index holds the stored id rather than the loop position.
                var id = (int)record.m_nImageId;
                // Gives the payload length of the image block, not counting its three leading
                // header words.
                uint packagedSizeInBytes = this.GetImagePackagedSize(record);

                //Construct the record
                result.Add(new ImageRecord
                {
                    Name = imageName,
                    Index = id,
                    SizeInBytes = packagedSizeInBytes
                });

            }

            return result;
        }

        /// <summary>
        /// thumbIndex follows THUMB_INDEX: 0 small, 1 medium, 2 large. Other values throw, and a
        /// missing thumbnail returns null.
        /// </summary>
        public static byte[] ExtractThumbnailData(string path, int imageID, int thumbIndex)
        {
            byte[] bytes = null;

            using (AexProcessor aep = new AexProcessor(path))
            {
                bytes = aep.GetThumbnailData(imageID, thumbIndex);
            }

            return bytes;
        }

        /// <summary>
        /// Read problems throw from the constructor or from GetImageData; only a failed write
        /// yields false.
        /// </summary>
        public static bool ExtractImage(string path, int index, string dest)
        {
            bool bRet = false;

            using (AexProcessor aep = new AexProcessor(path))
            {
                byte[] bytes = aep.GetImageData(index);

                if (bytes != null)
                {
                    try
                    {
                        // A write error is swallowed, logged to debug output and reported through
                        // the false result.
                        File.WriteAllBytes(dest, bytes);
                        bRet = true;
                    }
                    catch
                    {
                        Debug.WriteLine("AexReader: can't produce the right output file.");
                    }
                }
            }

            return bRet;
        }

        public static ContentTextData GetContenttextData(string path, int imageID)
        {
            ContentTextData ctd = null;

            using (AexProcessor aep = new AexProcessor(path))
            {
                ctd = aep.GetContenttextData(imageID);
            }

            return ctd;
        }

        /// <summary>
        /// BitConverter decodes the four bytes in the host's byte order.
        /// </summary>
        private static uint ReadUInt32(FileStream inStream)
        {
            var readbytes = ReadIntBytes(inStream);

            return BitConverter.ToUInt32(readbytes, 0);
        }

        /// <summary>
        /// A short read near the end of the file throws instead of returning a partly filled value.
        /// </summary>
        private static byte[] ReadIntBytes(FileStream inStream)
        {
            byte[] readbytes = new byte[sizeof(int)];
            if (sizeof(int) != inStream.Read(readbytes, 0, sizeof(int)))
            {
                throw new Exception();
            }
            return readbytes;
        }

        private static int ReadInt32(FileStream inStream)
        {
            var readbytes = ReadIntBytes(inStream);
            return BitConverter.ToInt32(readbytes, 0);
        }

        public class ContentTextData
        {
            public string fileName;
            public int size;
            public string type;
            public string lable;
            public string path;
        }

        /// <summary>
        /// Guid(byte[]) takes its first three fields little-endian and the last eight bytes as they
        /// are.
        /// </summary>
        private static Guid ReadGuid(FileStream inStream)
        {
            byte[] readbytes = new byte[16];
            if (16 != inStream.Read(readbytes, 0, 16))
            {
                throw new Exception();
            }
            return new Guid(readbytes);
        }

        /// <summary>
        /// ZOutputStream built without a compression level inflates what is written to it. The
        /// result collects in outms.
        /// </summary>
        private static byte[] DecompressBytes(byte[] value, uint uncompressionSize)
        {
            MemoryStream outms = new MemoryStream();
            ZOutputStream outstream = new ZOutputStream(outms);
            MemoryStream inms = new MemoryStream(value);
            try
            {
                // The buffer is as long as the input, so the loop writes all of it in one pass.
                byte[] buffer = new byte[value.Length];
                int length;
                while ((length = inms.Read(buffer, 0, value.Length)) > 0)
                {
                    outstream.Write(buffer, 0, length);
                }
                outstream.Flush();
            }
            finally
            {
                #region release

                // Closing outstream finishes inflation and closes outms. MemoryStream.ToArray
                // still works after Close, so the result can be taken afterwards.
                outstream.Close();
                outms.Close();
                inms.Close();
                #endregion
            }
            return outms.ToArray();
        }

        #endregion

        #region private helper methods

        /// <summary>
        /// Closes any stream already open before opening the new path. It returns false for an
        /// empty path, a file that cannot be opened or an unknown version. Other header read errors
        /// propagate as exceptions.
        /// </summary>
        private bool Open(string path)
        {
            bool bRet = true;

            if (string.IsNullOrEmpty(path) == false)
            {
                //close current file
                if (_stream != null)
                {
                    _stream.Close();
                    _stream = null;
                }

                try
                {
                    _stream = File.OpenRead(path);
                }
                catch
                {
                    bRet = false;
                    Debug.WriteLine("AexReader: can't open the source lax file.");
                }
                if (bRet)
                {
                    bool bAex2 = false;
                    // bAex2 becomes true only after one of the GUID checks matches. When
                    // ReadHeaders returns false through FalseException, bAex2 stays false and Open
                    // fails.
                    bRet = this.ReadHeaders(ref bAex2);

                    //not aex file
                    if (!bAex2)
                    {
                        bRet = false;
                    }
                }
            }
            else
            {
                bRet = false;
            }

            return bRet;
        }

        /// <summary>
        /// The cast from uint turns a count above int.MaxValue negative, and the 1-based loops then
        /// run no iterations.
        /// </summary>
        private int GetImageCount()
        {
            return (int)_header.m_nImageCount;
        }

        /// <summary>
        /// Returns the text between the first backslash and the last dot. For "dir\photo.jpg",
        /// start is 3 and end is 9, so Substring(4, 5) gives "photo". It throws if there is no
        /// backslash, no dot, or no character between them.
        /// </summary>
        private string GetImageName(int index)
        {
            var record = this.ReadImageRecord(index);
            string name = record.m_wszOrgImageName;

            int iStartPosition = name.IndexOf('\\');
            int iEndPosition = name.LastIndexOf('.');

            if (-1 == iStartPosition || -1 == iEndPosition || iEndPosition - iStartPosition < 2)
            {
                throw new Exception();
            }

            return name.Substring(iStartPosition + 1, iEndPosition - iStartPosition - 1);
        }

        /// <summary>
        /// The layout is a version GUID, then four uint32 fields, then the name-table header, then
        /// the thumbnail-table header, all read in sequence. With the 2.0 GUID at offset 4 the
        /// fields start at 20; with the 2.1 GUID at offset 0 they start at 16. The 2.0 check runs
        /// first; if it fails, the GUID is read again from offset 0.
        /// </summary>
        private bool ReadHeaders(ref bool bAex2)
        {
            try
            {
                {
                    const long iVersionOffset = 4;
                    _stream.Seek(iVersionOffset, SeekOrigin.Begin);

                    _header = new FileHeaderAex2();
                    _header.m_guidCurrent = ReadGuid(_stream);

                    bool isAex200 = _header.IsAEXVersion200();
                    bool isAex201 = false;

                    if (!isAex200)
                    {
                        _stream.Seek(0, SeekOrigin.Begin);
                        _header.m_guidCurrent = ReadGuid(_stream);
                        isAex201 = _header.IsAEXVersion201();

                        if (!isAex201)
                            throw new FalseException();
                    }

                    _header.m_nFileSize = ReadUInt32(_stream);
                    _header.m_nImageCount = ReadUInt32(_stream);
                    _header.m_dwThumbOffset = ReadUInt32(_stream);
                    _header.m_dwImageOffset = ReadUInt32(_stream);

                    bAex2 = isAex200 || isAex201;
                    if (!bAex2)
                        throw new FalseException();

                    // A zero count throws a plain Exception, which the FalseException handler does
                    // not catch. It passes through Open and fails the constructor.
                    if (_header.m_nImageCount == 0)
                    {
                        throw new Exception();
                    }
                }
                {
                    // m_dwTableStart is the absolute file offset that ReadImageRecord uses as the
                    // base for every name record.
                    _imageNameHeaderAEX2 = new ImageNameHeaderAEX2();
                    _imageNameHeaderAEX2.m_nCount = ReadUInt32(_stream);
                    _imageNameHeaderAEX2.m_dwTableStart = ReadUInt32(_stream);
                }

                {
                    _thumbnailHeaderAEX2 = new ThumbnailHeaderAEX2();
                    _thumbnailHeaderAEX2.m_nRecordCount = ReadUInt32(_stream);
                    _thumbnailHeaderAEX2.m_dwTableStart = ReadUInt32(_stream);
                }

                // Only FalseException becomes false; a short file throws from the read helpers
                // instead.
                return true;
            }
            catch (FalseException)
            {
                return false;
            }
        }

        //index begins at 1
        private ImageNameRecordAEX2 ReadImageRecord(int index)
        {
            // Valid indexes run from 1 to the header's image count; anything outside that range
            // throws.
            if ((index < 1) || (index > _header.m_nImageCount))
            {
                throw new Exception();
            }

            uint iImageStart = _imageNameHeaderAEX2.m_dwTableStart;
            // The field is unsigned, so this test rejects only a table start of 0.
            if (iImageStart <= 0)
            {
                throw new Exception();
            }

            uint bytesCountOfImageNameRecord = 0;
            if (_header.IsAEXVersion200() == true)
            {
                bytesCountOfImageNameRecord = Definition.BytesCountOfImageNameRecordAEX200;
            }
            else
            {
                // Records are 528 bytes in 2.0 files and 532 in 2.1 files. With a table start of
                // 1000, index 3 in a 2.1 file seeks to 1000 + 2 * 532 = 2064.
                bytesCountOfImageNameRecord = Definition.BytesCountOfImageNameRecordAEX2;
            }
            //calculate the position of the image name record
            iImageStart = iImageStart + ((uint)(index - 1) * bytesCountOfImageNameRecord);

            //seek the position to start reading image record
            _stream.Seek(iImageStart, SeekOrigin.Begin);

            //read the image record
            ImageNameRecordAEX2 imageData = new ImageNameRecordAEX2();
            imageData.m_nImageId = ReadUInt32(_stream);
            imageData.m_wszOrgImageName = ReadFixedSizeName(_stream);
            imageData.m_dw64Offset = ReadUInt32(_stream);
            imageData.m_dw128Offset = ReadUInt32(_stream);
            imageData.m_dwImageOffset = ReadUInt32(_stream);

            //if AEX2.0, there is only a dwImageOffset
            imageData.m_dw196Offset = _header.IsAEXVersion200() ? UInt32.MaxValue : ReadUInt32(_stream);

            return imageData;
        }

        private Dictionary<int, string> GetIdNameList()
        {
            Dictionary<int, string> dictRet = new Dictionary<int, string>();

            int iCount = this.GetImageCount();

            for (int iIndex = 1; iIndex <= iCount; ++iIndex)
            {
                var record = this.ReadImageRecord(iIndex);
                string name = record.m_wszOrgImageName;

                int iStartPosition = name.IndexOf('\\');
                int iEndPosition = name.Length;

                string strImageName = name.Substring(iStartPosition + 1, iEndPosition - iStartPosition - 1);

                int iID = (int)record.m_nImageId;

                dictRet.Add(iID, strImageName);
            }

            return dictRet;
        }

        /// <summary>
        /// Reads 512 bytes, 255 UTF-16 characters plus a 2-byte terminator, and cuts at the first
        /// NUL. If the field holds no NUL, IndexOf returns -1 and Substring throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        private static string ReadFixedSizeName(FileStream stream)
        {
            var fixNameSize = Definition.MAXIMAGENAMESIZE * 2 + Definition.PaddingLength;
            byte[] readbytes = new byte[fixNameSize];
            if (fixNameSize != stream.Read(readbytes, 0, (int)fixNameSize))
            {
                throw new Exception();
            }
            var tempString = System.Text.Encoding.Unicode.GetString(readbytes);

            tempString = tempString.Substring(0,tempString.IndexOf('\0'));

            return tempString;
        }

        /// <summary>
        /// len is a byte count, so a 128-byte field holds at most 64 UTF-16 characters.
        /// </summary>
        private static string ReadFixedSizeData(FileStream stream, int len)
        {
            byte[] readbytes = new byte[len];
            if (len != stream.Read(readbytes, 0, len))
            {
                throw new Exception();
            }
            var tempString = System.Text.Encoding.Unicode.GetString(readbytes);
            tempString = tempString.Split('\0')[0]; // a text that fills its field has no terminating null

            return tempString;
        }

        // index begins at 1
        private byte[] GetImageData(int index)
        {
            // Zipped images come back inflated.
            return this.GetImageData(index, false, out _);
        }

        /// <summary>
        /// Reads the size word at the start of the image block and subtracts 12: a stored 1012
        /// gives 1000. A stored value below 12 wraps around, because the arithmetic is unsigned.
        /// </summary>
        private uint GetImagePackagedSize(ImageNameRecordAEX2 record)
        {
            if (record.m_dwImageOffset <= 0)
                throw new Exception();

            // The saved position is restored so that the caller's stream position is unchanged.
            long iCurrentPosition = _stream.Position; //store current position
            _stream.Seek(record.m_dwImageOffset, SeekOrigin.Begin); //Seek to offset

            uint iSize = ReadUInt32(_stream);
            iSize -= 12;//imageSize(4) + graphicFormat(4) + compressionScheme(4). Recorded in AEX manual

            _stream.Seek(iCurrentPosition, SeekOrigin.Begin); //Restore position

            return iSize;
        }

        // index begins at 1
        private byte[] GetImageData(int index, bool keepZipped, out bool isZipped)
        {
            var imageRecord = this.ReadImageRecord(index);
            if (imageRecord.m_dwImageOffset <= 0)
                throw new Exception();

            _stream.Seek(imageRecord.m_dwImageOffset, SeekOrigin.Begin);

            ImageDataAEX2 imagedata = new ImageDataAEX2();
            imagedata.m_nSize = ReadUInt32(_stream);
            imagedata.m_nGraphicFormat = ReadInt32(_stream);
            imagedata.m_nCompressionScheme = ReadInt32(_stream);
            uint uncompressedSize = ReadUInt32(_stream);

            //imageSize(4) + graphicFormat(4) + compressionScheme(4). Recorded in AEX manual
            if (imagedata.m_nSize < 12)
            {
                throw new Exception();
            }
            uint iSize = imagedata.m_nSize - 12;
            // Checks the payload length against what remains in the file, so a corrupt size throws
            // before any large allocation.
            if (iSize > int.MaxValue || iSize > _stream.Length - _stream.Position)
            {
                throw new Exception();
            }

            byte[] readbytes = new byte[iSize];
            if (_stream.Read(readbytes, 0, (int)iSize) != iSize)
            {
                throw new Exception();
            }

            byte[] retBytes = null;

            // Scheme 0 is raw and scheme 1 is deflate; any other value throws.
            if (Definition.NONEZIP == imagedata.m_nCompressionScheme)//raw image data
            {
                retBytes = readbytes;
            }
            else if (Definition.ZIPPED == imagedata.m_nCompressionScheme)//zipped image data
            {
                if (keepZipped)
                {
                    retBytes = readbytes;
                }
                else
                {
                    retBytes = DecompressBytes(readbytes, uncompressedSize);
                }
            }
            else
            {
                throw new Exception();
            }

            // isZipped reports how the bytes are stored in the file, even when they were inflated
            // above.
            isZipped = (Definition.ZIPPED == imagedata.m_nCompressionScheme);

            return retBytes;
        }

        //index begins at 1
        private byte[] GetThumbnailData(int imageID, int thumbIndex)
        {
            return this.GetThumbnailData(imageID, thumbIndex, out _);
        }

        //index begins at 1
        private byte[] GetThumbnailData(int imageID, int thumbIndex, out bool isZipped)
        {
            // Set first so that a missing-thumbnail return leaves it false.
            isZipped = false;
            var imageRecord = this.ReadImageRecord(imageID);

            uint iOffset = 0;
            switch ((THUMB_INDEX)thumbIndex)
            {
                case THUMB_INDEX.TI_SMALL:
                    iOffset = imageRecord.m_dw64Offset;
                    break;
                case THUMB_INDEX.TI_MEDIUM:
                    iOffset = imageRecord.m_dw128Offset;
                    break;
                case THUMB_INDEX.TI_LARGE:
                    iOffset = imageRecord.m_dw196Offset;
                    break;
                default:
                    throw new Exception();
            }

            // An offset of 0 or UInt32.MaxValue means this thumbnail size is absent.
            if (iOffset <= 0 || iOffset == UInt32.MaxValue)
                return null; // the thumbnail is optional, if missing , will return null

            _stream.Seek(iOffset, SeekOrigin.Begin);

            ThumbnailRecordAEX2 tbrAEX2 = new ThumbnailRecordAEX2();
            tbrAEX2.m_nSize = ReadUInt32(_stream);
            tbrAEX2.m_nImageID = ReadUInt32(_stream);
            tbrAEX2.m_nGraphicFormat = ReadInt32(_stream);
            tbrAEX2.m_nCompressionScheme = ReadInt32(_stream);
            tbrAEX2.m_nThumbFormat = ReadInt32(_stream);
            // The thumbnail header is 20 bytes. The m_nSize < 20 test comes first and
            // short-circuits, so the later m_nSize - 20 cannot wrap.
            if (tbrAEX2.m_nSize < 20 || tbrAEX2.m_nSize - 20 > int.MaxValue || tbrAEX2.m_nSize - 20 > _stream.Length - _stream.Position)
            {
                throw new Exception();
            }
            int iLength = (int)tbrAEX2.m_nSize - 20;//size(4)+id(4)+graphic(4)+compression(4)+format(4). Recorded in AEX manual
            tbrAEX2.m_pData = new byte[iLength];
            if (_stream.Read(tbrAEX2.m_pData, 0, iLength) != iLength)
            {
                throw new Exception();
            }

            // Thumbnail bytes are never inflated here; isZipped tells the caller how to treat
            // them.
            isZipped = (Definition.ZIPPED == tbrAEX2.m_nCompressionScheme);

            return tbrAEX2.m_pData;
        }

        /// <summary>
        /// Reads text fields from the same block as the image data. Skipping the header words
        /// leaves an Int32 size, then UTF-16 fields of 128, 512, 16 and 32 bytes. Leading
        /// backslashes are trimmed from the path.
        /// </summary>
        private ContentTextData GetContenttextData(int imageID)
        {
            ContentTextData ctd = new ContentTextData();

            var imageRecord = this.ReadImageRecord(imageID);

            if (imageRecord.m_dwImageOffset <= 0)
                throw new Exception();

            _stream.Seek(imageRecord.m_dwImageOffset, SeekOrigin.Begin);

            ImageDataAEX2 imagedata = new ImageDataAEX2();
            imagedata.m_nSize = ReadUInt32(_stream);
            imagedata.m_nGraphicFormat = ReadInt32(_stream);
            imagedata.m_nCompressionScheme = ReadInt32(_stream);
            // Discards the uncompressed-size word to reach the text fields.
            ReadUInt32(_stream);

            ctd.size = ReadInt32(_stream);
            ctd.fileName = ReadFixedSizeData(_stream, 128);
            ctd.path = ReadFixedSizeData(_stream, 512).TrimStart(new char[] { '\\' });
            ctd.type = ReadFixedSizeData(_stream, 16);
            ctd.lable = ReadFixedSizeData(_stream, 32);

            return ctd;
        }

        #endregion

        #region implement IDisposable interface

        /// <summary>
        /// Can run more than once; it is called when construction fails and again on Dispose.
        /// </summary>
        private void Cleanup()
        {
            if (_stream != null)
            {
                _stream.Close();
                _stream = null;
            }
        }

        public void Dispose()
        {
            this.Cleanup();
        }
        #endregion

        #region private variables

        /// <summary>
        /// The one stream that every reader shares; each method seeks to an absolute offset before
        /// it reads.
        /// </summary>
        private FileStream _stream;

        // AEX2
        private FileHeaderAex2 _header;
        /// <summary>
        /// Holds the name table's start offset, which ReadImageRecord needs.
        /// </summary>
        private ImageNameHeaderAEX2 _imageNameHeaderAEX2;
        private ThumbnailHeaderAEX2 _thumbnailHeaderAEX2;

        #endregion
    }
}
