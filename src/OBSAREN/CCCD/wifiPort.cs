using System;
using System.IO;
using System.Net.Sockets;

namespace OBSAREN.CCCD
{
    /// <summary>
    /// The Wi-Fi link: one TCP connection to the tool, frames following each other on the stream.
    /// </summary>
    public class wifiPort : devPort
    {
        const int PORT = 8899;

        TcpClient client;
        NetworkStream stream;

        // Throws when the tool can't be reached.
        public void Open(string ip)
        {
            client = new TcpClient();
            client.Connect(ip, PORT);
            stream = client.GetStream();
            start();
        }

        protected override void write(byte[] frame)
        {
            stream.Write(frame, 0, frame.Length);
        }

        protected override byte[] read()
        {
            byte[] buf = new byte[4096];
            int n = stream.Read(buf, 0, buf.Length);
            if (n == 0)
                throw new IOException("The tool closed the link.");
            Array.Resize(ref buf, n);
            return buf;
        }

        protected override void closeLink()
        {
            client.Close();
        }
    }
}
