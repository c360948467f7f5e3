/*
 * Turns one 64-byte big-endian log record into values for display. The constructor reads fixed
 * offsets into logData with getBE, and the read-only properties convert them on each get: the
 * stamp becomes local time, the unit code a name and the result byte OK or NG.
 */
using System;
using static OBSAREN.CCCD.CCCD;

namespace VRAM
{
    /// <summary>
    /// One 64-byte tightening record. The properties come in the order of the USB window's grid
    /// columns and export cells.
    /// </summary>
    public class devLog
    {
        public struct logDataDef
        {
            public UInt32 log_count;
            public UInt32 log_devId;
            public UInt16 log_boltNumber;
            // Unix seconds
            public UInt32 log_stamp;
            public UInt16 log_targetTQ;
            public UInt16 log_targetAG;
            public UInt16 log_TQ;
            public byte log_unit;
            public UInt16 log_AG;
            public byte log_mode;
            public UInt16 log_runTime;
            public byte log_result;
        }

        static readonly string[] unitNames = { "N.m", "kgf.cm", "lbf.in" };

        // The record's raw values.
        public logDataDef logData;

        /// <summary>
        /// Leaves every field of logData zero.
        /// </summary>
        public devLog()
        {
        }

        /// <summary>
        /// Only bytes 0x00 to 0x1A are read, so the rest of the 64 are ignored. A shorter array
        /// throws before any field is set.
        /// </summary>
        public devLog(byte[] record)
        {
            if (record.Length < 64)
                throw new ArgumentException("A log record has 64 bytes.");
            logData.log_count = getBE(record, 0x00, 4);
            logData.log_devId = getBE(record, 0x04, 4);
            logData.log_boltNumber = (UInt16)getBE(record, 0x08, 2);
            logData.log_stamp = getBE(record, 0x0A, 4);
            logData.log_targetTQ = (UInt16)getBE(record, 0x0E, 2);
            logData.log_targetAG = (UInt16)getBE(record, 0x10, 2);
            logData.log_TQ = (UInt16)getBE(record, 0x12, 2);
            logData.log_unit = record[0x14];
            // The fields are packed with no alignment, so this 2-byte angle starts at the odd
            // offset 0x15, right after the 1-byte unit.
            logData.log_AG = (UInt16)getBE(record, 0x15, 2);
            logData.log_mode = record[0x17];
            logData.log_runTime = (UInt16)getBE(record, 0x18, 2);
            logData.log_result = record[0x1A];
        }

        public UInt32 log_count { get { return logData.log_count; } }
        public UInt32 log_devId { get { return logData.log_devId; } }
        public UInt16 log_boltNumber { get { return logData.log_boltNumber; } }
        /// <summary>
        /// Seconds since 1970 UTC, turned into the machine's local zone on every read. For example,
        /// 86400 is 2 Jan 1970 00:00 UTC before that shift.
        /// </summary>
        public DateTime log_stamp { get { return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(logData.log_stamp).ToLocalTime(); } }
        public UInt16 log_targetTQ { get { return logData.log_targetTQ; } }
        public UInt16 log_targetAG { get { return logData.log_targetAG; } }
        public UInt16 log_TQ { get { return logData.log_TQ; } }
        /// <summary>
        /// Codes 0 to 2 map to unitNames, and any other code is shown as its number, so 5 gives
        /// "5".
        /// </summary>
        public string log_unit { get { return logData.log_unit < unitNames.Length ? unitNames[logData.log_unit] : logData.log_unit.ToString(); } }
        public UInt16 log_AG { get { return logData.log_AG; } }
        public byte log_mode { get { return logData.log_mode; } }
        public UInt16 log_runTime { get { return logData.log_runTime; } }
        /// <summary>
        /// Only 1 counts as OK, and 0 or any other value shows NG.
        /// </summary>
        public string log_result { get { return logData.log_result == 1 ? "OK" : "NG"; } }
    }
}
