/*
 * Result type filled by GetImageRecordList: name after the first backslash, stored id and payload
 * size.
 */
namespace AexReader
{
    public class ImageRecord
    {
        public string Name { get; set; }
        public int Index { get; set; }
        public uint SizeInBytes { get; set; }
    }
}
