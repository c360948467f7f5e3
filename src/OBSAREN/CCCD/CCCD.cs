using System;

namespace OBSAREN.CCCD
{
    /// <summary>
    /// The tool's commands. A frame is A5 5A | cmd (u16) | len (u16) | data[len], big-endian.
    /// </summary>
    public static class CCCD
    {
        public const UInt16 FAC_READ_FRAM = 0x2001;
        public const UInt16 FAC_WRITE_FRAM = 0x2002;
        public const UInt16 USR_READ_ALL_LOG = 0x2003;
        public const UInt16 USR_SET_WIFI = 0x2005;
        public const UInt16 USR_REG_DEVICE = 0x2006;
        public const UInt16 USR_DEREG_DEVICE = 0x2007;
        public const UInt16 USR_READ_STATUE = 0x2008;
        public const UInt16 USR_WRITE_STATUE = 0x2009;
        public const UInt16 USR_WIPE_LOG = 0x200A;
        public const UInt16 USR_RESTART = 0x200B;
        public const UInt16 USR_UPDATE_MODE = 0x200C;
        public const UInt16 USR_WRITE_FW = 0x200D;
        public const UInt16 REC_DONE = 0x20FE;
        public const UInt16 DEV_REC_DONE = 0x20FF;

        /// <summary>
        /// One received frame: data holds exactly its payload, recDone is set once it is whole.
        /// </summary>
        public struct MsgObjTypeDef
        {
            public UInt16 cmd;
            public UInt16 dataLen;
            public byte[] data;
            public bool recDone;
        }

        public delegate void dataRecEventHandler(MsgObjTypeDef msg, out MsgObjTypeDef return_msg);

        // Numbers in frames, settings and log records are big-endian, size bytes each.
        public static UInt32 getBE(byte[] b, int pos, int size)
        {
            UInt32 v = 0;
            for (int i = 0; i < size; i++)
                v = v << 8 | b[pos + i];
            return v;
        }

        public static void putBE(byte[] b, int pos, UInt32 v, int size)
        {
            for (int i = size - 1; i >= 0; i--, v >>= 8)
                b[pos + i] = (byte)v;
        }
    }
}
