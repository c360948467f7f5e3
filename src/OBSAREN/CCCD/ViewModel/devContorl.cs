using System;
using System.ComponentModel;
using System.Text;
using System.Threading;
using proto.devStatue;
using static OBSAREN.CCCD.CCCD;

namespace OBSAREN.CCCD.ViewModel
{
    /// <summary>
    /// One tool over USB HID or Wi-Fi: a method a command, and what the tool's replies change.
    /// </summary>
    public class devContorl : INotifyPropertyChanged
    {
        public const int MODE_USB_HID = 0;
        public const int MODE_WIFI_TCP = 1;
        // Pause after each frame sent, in ms.
        const int DELAY = 10;
        const int FW_CHUNK = 256;

        public hidPort hid = new hidPort();
        public wifiPort wifi = new wifiPort();
        public event PropertyChangedEventHandler PropertyChanged;

        devPort port;
        // Read in a busy loop on the UI thread while the firmware is programmed.
        volatile bool transable = true;
        AutoResetEvent fwChunkDone = new AutoResetEvent(false);
        devStatue lastStatue;

        public devContorl(int mode)
        {
            hid.handOn = onMsg;
            wifi.handOn = onMsg;
            if (mode == MODE_USB_HID)
                port = hid;
            else
                port = wifi;
        }

        public bool Connected { get { return port.Connected; } }
        public bool Transable { get { return transable; } }
        public double pos_progress { get; private set; }

        // The last USR_READ_STATUE reply that reached this tool.
        public devStatue statue
        {
            get { return lastStatue; }
            private set
            {
                lastStatue = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("statue"));
            }
        }

        // A device path over USB, an IP address over Wi-Fi.
        public void Open(string path)
        {
            if (port == hid)
                hid.Open(path);
            else
                wifi.Open(path);
        }

        public void Close()
        {
            port.Close();
        }

        void send(UInt16 cmd, byte[] data)
        {
            port.pos_msg(data, cmd, DELAY);
        }

        public void regdevice()
        {
            send(USR_REG_DEVICE, new byte[0]);
        }

        public void deregdevice()
        {
            send(USR_DEREG_DEVICE, new byte[0]);
        }

        public void readFram(int pos, int len)
        {
            byte[] data = new byte[4];
            putBE(data, 0, (UInt32)pos, 2);
            putBE(data, 2, (UInt32)len, 2);
            send(FAC_READ_FRAM, data);
        }

        // Writes image[pos..end) to the tool's image at pos.
        public void writeFram(int pos, int end, byte[] image)
        {
            byte[] data = new byte[4 + end - pos];
            putBE(data, 0, (UInt32)pos, 2);
            putBE(data, 2, (UInt32)(end - pos), 2);
            Array.Copy(image, pos, data, 4, end - pos);
            send(FAC_WRITE_FRAM, data);
        }

        public void readStatue()
        {
            send(USR_READ_STATUE, new byte[0]);
        }

        // Sets the tool's clock to the status's time.
        public void writeStatue(devStatue s)
        {
            byte[] data = new byte[4];
            putBE(data, 0, s.time, 4);
            send(USR_WRITE_STATUE, data);
        }

        public void readAddLogs()
        {
            send(USR_READ_ALL_LOG, new byte[0]);
        }

        public void wipeAllLog()
        {
            send(USR_WIPE_LOG, new byte[0]);
        }

        public void wifiCmd(string cmd)
        {
            send(USR_SET_WIFI, Encoding.ASCII.GetBytes(cmd));
        }

        public void restart()
        {
            send(USR_RESTART, new byte[0]);
        }

        // Transable turns true again when the tool has cleared its firmware area.
        public void setUpdataMode()
        {
            transable = false;
            send(USR_UPDATE_MODE, new byte[0]);
        }

        /// <summary>
        /// Sends the firmware in chunks, each once the tool has stored the one before.
        /// </summary>
        public void writeFW(byte[] fw)
        {
            transable = false;
            pos_progress = 0;
            fwChunkDone.Reset();
            Thread t = new Thread(() =>
            {
                for (int offset = 0; offset < fw.Length; offset += FW_CHUNK)
                {
                    int n = Math.Min(FW_CHUNK, fw.Length - offset);
                    byte[] data = new byte[4 + n];
                    putBE(data, 0, (UInt32)offset, 4);
                    Array.Copy(fw, offset, data, 4, n);
                    send(USR_WRITE_FW, data);
                    fwChunkDone.WaitOne();
                    pos_progress = (double)(offset + n) / fw.Length;
                }
                transable = true;
            });
            t.IsBackground = true;
            t.Start();
        }

        // What the link hands on once the window has seen a message.
        void onMsg(MsgObjTypeDef msg)
        {
            // The window has handled this one.
            if (msg.dataLen == 0)
                return;
            if (msg.cmd == DEV_REC_DONE)
            {
                UInt32 done = getBE(msg.data, 0, 2);
                if (done == USR_UPDATE_MODE)
                    transable = true;
                else if (done == USR_WRITE_FW)
                    fwChunkDone.Set();
            }
            else if (msg.cmd == USR_READ_STATUE)
            {
                devStatue s = new devStatue();
                s.time = getBE(msg.data, 0, 4);
                s.devID = getBE(msg.data, 4, 4);
                s.WorkMode = msg.data[8];
                s.targetValue = (UInt16)getBE(msg.data, 9, 2);
                statue = s;
            }
        }
    }
}
