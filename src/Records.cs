/*
 * Holders for values read from the file. Only the header type carries logic: it compares its GUID
 * with the two known version GUIDs.
 */
using System;

namespace AexReader
{
    class FileHeaderAex2
    {
        public Guid m_guidCurrent;//Guid
        public uint m_nFileSize;
        public uint m_nImageCount;
        public uint m_dwThumbOffset;
        public uint m_dwImageOffset;

        /// <summary>
        /// ReadImageRecord calls this on every read to pick the record size and the field count.
        /// </summary>
        public bool IsAEXVersion200()
        {
            return m_guidCurrent == Definition.GuidAEXVersion200;
        }

        public bool IsAEXVersion201()
        {
            return m_guidCurrent == Definition.GuidAEXVersion201;
        }
    };

    class ImageNameRecordAEX200
    {
        public uint m_nImageId;
        public string m_wszOrgImageName;
        public uint m_dw64Offset;
        public uint m_dw128Offset;
        public uint m_dwImageOffset;
    }

    /// <summary>
    /// Filled for both versions; m_dw196Offset is UInt32.MaxValue when the file is 2.0.
    /// </summary>
    class ImageNameRecordAEX2
    {
        public uint m_nImageId;
        public string m_wszOrgImageName;
        public uint m_dw64Offset;
        public uint m_dw128Offset;
        public uint m_dwImageOffset;
        public uint m_dw196Offset;
    }

    class ImageDataAEX2
    {
        public uint m_nSize;
        public int m_nGraphicFormat;
        public int m_nCompressionScheme;
        public byte[] m_pData;
    }

    /// <summary>
    /// m_nSize covers the 20 header bytes plus the payload.
    /// </summary>
    class ThumbnailRecordAEX2
    {
        public uint m_nSize;
        public uint m_nImageID;
        public int m_nGraphicFormat;
        public int m_nCompressionScheme;
        public int m_nThumbFormat;
        public byte[] m_pData;
    }
}
