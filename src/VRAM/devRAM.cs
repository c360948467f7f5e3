/*
 * Holds the tool's 529-byte settings image and exposes each field as a property that reads or
 * writes big-endian bytes at a fixed offset. Every property setter writes into the array and then
 * raises PropertyChanged with its own name through CallerMemberName. Replacing the whole array
 * with VRAM0 raises one notice with an empty name instead. The torque and gear presets are
 * presetItem objects that keep no value of their own and read or write the image at their offset
 * on each access.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text;
using static OBSAREN.CCCD.CCCD;

namespace VRAM
{
    /// <summary>
    /// The tool's 529-byte settings image, one property per bound control. 0x00 to 0x5D is the
    /// factory block, 0x5E to 0x210 the user block. Text is ASCII, zero-padded.
    /// </summary>
    public class devRAM : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// 529 bytes is 0x211, so the user block ends at 0x210.
        /// </summary>
        byte[] vram = new byte[529];

        public ObservableCollection<devLog> Logs { get; } = new ObservableCollection<devLog>();
        public ObservableCollection<presetItem> tqPre { get; } = new ObservableCollection<presetItem>();
        public ObservableCollection<presetItem> gearPre { get; } = new ObservableCollection<presetItem>();

        public byte[] VRAM0
        {
            get { return vram; }
            // This replaces the array reference, and the empty name tells WPF bindings that every
            // property changed. presetItems fetch VRAM0 on each access, so they see the new array.
            set { vram = value; changed(""); }
        }

        public string FacName { get { return getText(0x00); } set { setText(0x00, value); } }
        public string ModeName { get { return getText(0x10); } set { setText(0x10, value); } }
        public UInt16 Min_Torque { get { return get16(0x20); } set { set16(0x20, value); } }
        public UInt16 Max_Torque { get { return get16(0x22); } set { set16(0x22, value); } }
        public UInt16 Min_Gear { get { return get16(0x24); } set { set16(0x24, value); } }
        public UInt16 Max_Gear { get { return get16(0x26); } set { set16(0x26, value); } }
        /// <summary>
        /// This is a 4-byte field at 0x28 to 0x2B, directly followed by the 16-byte SN_num text at
        /// 0x2C.
        /// </summary>
        public UInt32 devID { get { return getBE(vram, 0x28, 4); } set { set(0x28, value, 4); } }
        public string SN_num { get { return getText(0x2C); } set { setText(0x2C, value); } }
        public string MD_num { get { return getText(0x3C); } set { setText(0x3C, value); } }
        public byte Mod3_PersetNum { get { return vram[0x5E]; } set { set(0x5E, value, 1); } }
        public byte Auto_Reverse_Run { get { return vram[0x5F]; } set { set(0x5F, value, 1); } }
        public UInt16 PassA1 { get { return get16(0x60); } set { set16(0x60, value); } }
        public UInt16 PassA2 { get { return get16(0x62); } set { set16(0x62, value); } }
        public UInt16 PassA3 { get { return get16(0x64); } set { set16(0x64, value); } }
        // 0 English, 1 中文
        public int language { get { return vram[0x66]; } set { set(0x66, (UInt32)value, 1); } }
        // 0 N.m, 1 kgf.cm, 2 lbf.in
        public int Unit { get { return vram[0x67]; } set { set(0x67, (UInt32)value, 1); } }
        /// <summary>
        /// Any nonzero byte reads as true, and a write stores 1 or 0.
        /// </summary>
        public bool hard_joint_flag { get { return vram[0x68] != 0; } set { set(0x68, value ? 1u : 0u, 1); } }
        // 0 to 2
        public int WorkMode { get { return vram[0x69]; } set { set(0x69, (UInt32)value, 1); } }
        public UInt16 targetValue { get { return get16(0x6A); } set { set16(0x6A, value); } }
        public UInt32 workID { get { return getBE(vram, 0x6C, 4); } set { set(0x6C, value, 4); } }

        /// <summary>
        /// Rebuilds the 8 torque and 8 gear presets from the image.
        /// </summary>
        public void updateListGrid()
        {
            // The items are rebuilt each time, but they only hold offsets. Torque presets occupy
            // 0x70 to 0x7F and gear presets 0x80 to 0x8F, two bytes each.
            tqPre.Clear();
            gearPre.Clear();
            for (int i = 0; i < 8; i++)
            {
                tqPre.Add(new presetItem(this, i + 1, 0x70 + i * 2));
                gearPre.Add(new presetItem(this, i + 1, 0x80 + i * 2));
            }
        }

        UInt16 get16(int pos)
        {
            return (UInt16)getBE(vram, pos, 2);
        }

        /// <summary>
        /// The name must be passed on explicitly. Otherwise CallerMemberName in set would fill in
        /// "set16" instead of the property's name.
        /// </summary>
        void set16(int pos, UInt16 v, [CallerMemberName] string name = null)
        {
            set(pos, v, 2, name);
        }

        void set(int pos, UInt32 v, int size, [CallerMemberName] string name = null)
        {
            putBE(vram, pos, v, size);
            changed(name);
        }

        string getText(int pos)
        {
            // This looks for a zero byte only inside the 16-byte field. "ET-20" followed by zeros
            // gives 5 characters, while 16 characters with no zero are read in full.
            int end = Array.IndexOf(vram, (byte)0, pos, 16);
            return Encoding.ASCII.GetString(vram, pos, (end < 0 ? pos + 16 : end) - pos);
        }

        void setText(int pos, string v, [CallerMemberName] string name = null)
        {
            // Clearing first zero-pads shorter text. Text longer than 16 characters is cut, and
            // ASCII encoding turns a non-ASCII character into '?'.
            Array.Clear(vram, pos, 16);
            Encoding.ASCII.GetBytes(v, 0, Math.Min(16, v.Length), vram, pos);
            changed(name);
        }

        void changed(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }

    /// <summary>
    /// One torque or gear preset; its value lives in the image. No parameterless constructor, so
    /// the grid offers no new row.
    /// </summary>
    public class presetItem
    {
        devRAM ram;
        int pos;

        /// <summary>
        /// pos is the offset of a 2-byte big-endian value in the image. no is the 1-based number
        /// shown in the grid.
        /// </summary>
        public presetItem(devRAM ram, int no, int pos)
        {
            this.ram = ram;
            this.pos = pos;
            No = no;
        }

        public int No { get; private set; }

        public UInt16 Value
        {
            get { return (UInt16)getBE(ram.VRAM0, pos, 2); }
            // The write goes straight into the image and raises no PropertyChanged, either here or
            // on devRAM.
            set { putBE(ram.VRAM0, pos, value, 2); }
        }
    }
}
