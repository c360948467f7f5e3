using System;

namespace proto.devStatue
{
    /// <summary>
    /// The tool's status: its clock in Unix seconds (UTC), its ID, work mode and target value.
    /// </summary>
    public class devStatue
    {
        public UInt32 time { get; set; }
        public UInt32 devID { get; set; }
        public byte WorkMode { get; set; }
        public UInt16 targetValue { get; set; }
    }
}
