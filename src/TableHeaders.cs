/*
 * Table headers read right after the file header, and THUMB_INDEX, whose 0 to 2 pick a thumbnail
 * offset while TI_COUNT gives how many sizes exist.
 */
namespace AexReader
{
    struct ImageNameHeaderAEX2
    {
        public uint m_nCount;
        public uint m_dwTableStart;
    }

    enum THUMB_INDEX
    {
        TI_SMALL = 0,//0
        TI_MEDIUM,//1
        TI_LARGE,//2
        TI_COUNT,//3
    };

    struct ThumbnailHeaderAEX2
    {
        public uint m_nRecordCount;
        public uint m_dwTableStart;
    }
}
