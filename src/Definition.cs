/*
 * Layout constants the reader checks against. They are the two version GUIDs compared with the
 * header, the fixed name field size, the name-record sizes for each version and the compression
 * codes.
 */
using System;

namespace AexReader
{
    class Definition
    {
        public static readonly Guid GuidAEXVersion200 = new Guid("{ 0xff33554e, 0x4045, 0x4099, { 0x82, 0xa8, 0xdd, 0xf3, 0xa5, 0xfe, 0x75, 0xf8 } }");//AEX 2.0
        public static readonly Guid GuidAEXVersion201 = new Guid("{ 0xdcd6d58e, 0xd2d8, 0x499a, { 0xac, 0xdc, 0xca, 0x98, 0xeb, 0x34, 0xb9, 0xc1 } }");//AEX 2.1

        public static readonly int MAXIMAGENAMESIZE = 255;
        public static readonly uint PaddingLength = 2;

        /// <summary>
        /// Four uint32 fields (16 bytes), plus 510 name bytes and 2 padding bytes, give 528. The
        /// 2.1 record adds a fifth offset for 532.
        /// </summary>
        public static readonly uint BytesCountOfImageNameRecordAEX200 = (uint)(16 + MAXIMAGENAMESIZE * 2 + PaddingLength);

        public static readonly uint BytesCountOfImageNameRecordAEX2  = (uint)(20 + MAXIMAGENAMESIZE * 2 + PaddingLength);

        /// <summary>
        /// Compared with the compression-scheme word of image and thumbnail blocks.
        /// </summary>
        public static readonly int NONEZIP = 0;
        public static readonly int ZIPPED = 1;

        public static readonly int MINIMUM_VERSION_FOR_MONET_LAX = 10000;
        public static readonly int MONET_LAX_WITHOUT_SEARCHTEXT = 10001;
    }
}
