using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using static OBSAREN.CCCD.CCCD;

namespace OBSAREN.CCCD
{
    /// <summary>
    /// A link to the tool. Frames queued by pos_msg go out in order from one sender thread; what
    /// comes back is parsed into whole frames, shown to dataReceived, then handed on to the
    /// devContorl that owns the link.
    /// </summary>
    public abstract class devPort
    {
        public event dataRecEventHandler dataReceived;
        // Raised when the link drops, not on Close.
        public event Action disconnectEvent;
        // Frames waiting to be sent, each with the pause in ms that follows it.
        public ConcurrentQueue<KeyValuePair<byte[], int>> pos_queue = new ConcurrentQueue<KeyValuePair<byte[], int>>();
        internal Action<MsgObjTypeDef> handOn;

        List<byte> recBuf = new List<byte>();
        AutoResetEvent queued = new AutoResetEvent(false);
        Thread sender;
        volatile bool closing;
        object linkLock = new object();

        public bool Connected { get; private set; }

        protected abstract void write(byte[] frame);
        // The bytes that arrived next; throws when the link drops.
        protected abstract byte[] read();
        protected abstract void closeLink();

        public void pos_msg(byte[] data, UInt16 cmd, int delay)
        {
            byte[] frame = new byte[6 + data.Length];
            frame[0] = 0xA5;
            frame[1] = 0x5A;
            putBE(frame, 2, cmd, 2);
            putBE(frame, 4, (UInt32)data.Length, 2);
            Array.Copy(data, 0, frame, 6, data.Length);
            pos_queue.Enqueue(new KeyValuePair<byte[], int>(frame, delay));
            queued.Set();
        }

        // Called by Open once the link is up: frames queued before it go out now.
        protected void start()
        {
            recBuf.Clear();
            closing = false;
            Connected = true;
            sender = new Thread(sendLoop) { IsBackground = true };
            sender.Start();
            new Thread(recLoop) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Sends what is still queued, then closes the link.
        /// </summary>
        public void Close()
        {
            if (!Connected)
                return;
            closing = true;
            queued.Set();
            sender.Join();
            lock (linkLock)
            {
                if (!Connected)
                    return;
                Connected = false;
                closeLink();
            }
        }

        void sendLoop()
        {
            while (true)
            {
                KeyValuePair<byte[], int> frame;
                if (pos_queue.TryDequeue(out frame))
                {
                    try
                    {
                        write(frame.Key);
                    }
                    catch
                    {
                        lost();
                        return;
                    }
                    Thread.Sleep(frame.Value);
                }
                else if (closing)
                    return;
                else
                    queued.WaitOne();
            }
        }

        void recLoop()
        {
            while (true)
            {
                byte[] got;
                try
                {
                    got = read();
                }
                catch
                {
                    lost();
                    return;
                }
                rec_bytes(got);
            }
        }

        void lost()
        {
            lock (linkLock)
            {
                if (closing || !Connected)
                    return;
                closing = true;
                Connected = false;
                queued.Set();
                try
                {
                    closeLink();
                }
                catch
                {
                }
            }
            Action h = disconnectEvent;
            if (h != null)
                h();
        }

        /// <summary>
        /// The frame parser: skips bytes until A5 5A, then waits for the whole frame.
        /// </summary>
        internal void rec_bytes(byte[] got)
        {
            recBuf.AddRange(got);
            while (true)
            {
                int head = 0;
                while (head + 1 < recBuf.Count && !(recBuf[head] == 0xA5 && recBuf[head + 1] == 0x5A))
                    head++;
                recBuf.RemoveRange(0, head);
                if (recBuf.Count < 6)
                    return;
                int len = recBuf[4] << 8 | recBuf[5];
                if (recBuf.Count < 6 + len)
                    return;
                MsgObjTypeDef msg = new MsgObjTypeDef();
                msg.cmd = (UInt16)(recBuf[2] << 8 | recBuf[3]);
                msg.dataLen = (UInt16)len;
                msg.data = recBuf.GetRange(6, len).ToArray();
                msg.recDone = true;
                recBuf.RemoveRange(0, 6 + len);

                MsgObjTypeDef return_msg = msg;
                dataRecEventHandler h = dataReceived;
                if (h != null)
                    h(msg, out return_msg);
                if (handOn != null)
                    handOn(return_msg);
            }
        }
    }
}
