// Stand-in for the electric torque tool, not its firmware: it answers the tool's frames
// (A5 5A | cmd u16 | len u16 | data, big-endian) over TCP from its own state: a 529-byte settings
// image with made-up factory data, a log of 64-byte records, a clock, a firmware area and its
// Wi-Fi settings. While a host is registered it makes a new result every few seconds and pushes
// it. It answers the Wi-Fi search datagram and prints a line for each frame it gets. Its frame
// code is its own; it shares none with src/.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace DeviceStandIn;

public class Tool
{
    public const int Port = 8899, SearchPort = 48899;
    const string SearchText = "www.device-search.example";
    const ushort ReadFram = 0x2001, WriteFram = 0x2002, ReadAllLog = 0x2003, NewResult = 0x2004,
        SetWifi = 0x2005, Register = 0x2006, Deregister = 0x2007, ReadStatus = 0x2008, WriteStatus = 0x2009,
        WipeLog = 0x200A, Restart = 0x200B, UpdateMode = 0x200C, WriteFirmware = 0x200D, Done = 0x20FF;

    public byte[] Image { get; } = new byte[529];
    public List<byte[]> Log { get; } = new();
    public byte[] Firmware { get; private set; } = [];
    public ConcurrentQueue<ushort> Received { get; } = new();
    public string WifiSsid { get; private set; } = "";
    public string WifiPassword { get; private set; } = "";

    readonly object gate = new();
    readonly List<TcpClient> hosts = new();
    readonly List<NetworkStream> registered = new();
    readonly Random random = new(1);
    readonly int pushMs;
    long clockOffset;
    uint count;
    TcpListener listener;
    UdpClient search;
    Timer pushTimer;

    public Tool(int pushMs = 3000)
    {
        this.pushMs = pushMs;
        WriteText(0x00, "Stand-in Tools");
        WriteText(0x10, "ET-20");
        Put(Image, 0x20, 5, 2);    // torque range
        Put(Image, 0x22, 200, 2);
        Put(Image, 0x24, 1, 2);    // gear range
        Put(Image, 0x26, 8, 2);
        Put(Image, 0x28, 20240917, 4);
        WriteText(0x2C, "SN0000123");
        WriteText(0x3C, "MD-2");
        Image[0x5E] = 3;
        Image[0x5F] = 1;
        Put(Image, 0x60, 1111, 2);
        Put(Image, 0x62, 2222, 2);
        Put(Image, 0x64, 3333, 2);
        Image[0x66] = 1;           // 中文
        Image[0x67] = 1;           // kgf.cm
        Image[0x68] = 1;
        Image[0x69] = 2;
        Put(Image, 0x6A, 120, 2);
        Put(Image, 0x6C, 77, 4);
        for (int i = 0; i < 8; i++)
        {
            Put(Image, 0x70 + i * 2, (uint)(20 + i * 10), 2);
            Put(Image, 0x80 + i * 2, (uint)(i + 1), 2);
        }
        for (int i = 0; i < 5; i++)
            Log.Add(NewRecord(5 - i));
    }

    public uint Clock => (uint)(DateTimeOffset.UtcNow.ToUnixTimeSeconds() + clockOffset);

    public void Start()
    {
        listener = new TcpListener(IPAddress.Loopback, Port);
        listener.Start();
        search = new UdpClient(SearchPort);
        pushTimer = new Timer(_ => Push(), null, pushMs, pushMs);
        _ = Task.Run(AcceptLoop);
        _ = Task.Run(SearchLoop);
    }

    public void Stop()
    {
        pushTimer.Dispose();
        listener.Stop();
        search.Close();
        DropHosts();
    }

    async Task AcceptLoop()
    {
        try
        {
            while (true)
            {
                TcpClient client = await listener.AcceptTcpClientAsync();
                lock (gate)
                    hosts.Add(client);
                _ = Task.Run(() => Serve(client));
            }
        }
        catch (Exception) { }   // stopped
    }

    async Task SearchLoop()
    {
        try
        {
            while (true)
            {
                UdpReceiveResult got = await search.ReceiveAsync();
                if (Encoding.ASCII.GetString(got.Buffer) != SearchText)
                    continue;
                Console.WriteLine($"search from {got.RemoteEndPoint}");
                byte[] answer = Encoding.ASCII.GetBytes($"127.0.0.1,02:00:00:00:01:23,{ReadText(0x10)}");
                await search.SendAsync(answer, answer.Length, got.RemoteEndPoint);
            }
        }
        catch (Exception) { }   // stopped
    }

    async Task Serve(TcpClient client)
    {
        NetworkStream stream = client.GetStream();
        var pending = new List<byte>();
        byte[] buf = new byte[4096];
        try
        {
            int n;
            while ((n = await stream.ReadAsync(buf)) > 0)
            {
                pending.AddRange(buf.AsSpan(0, n).ToArray());
                while (true)
                {
                    int start = 0;
                    while (start + 1 < pending.Count && (pending[start] != 0xA5 || pending[start + 1] != 0x5A))
                        start++;
                    pending.RemoveRange(0, start);
                    if (pending.Count < 6 || pending.Count < 6 + (pending[4] << 8 | pending[5]))
                        break;
                    int len = pending[4] << 8 | pending[5];
                    ushort cmd = (ushort)(pending[2] << 8 | pending[3]);
                    byte[] data = pending.GetRange(6, len).ToArray();
                    pending.RemoveRange(0, 6 + len);
                    Handle(stream, cmd, data);
                }
            }
        }
        catch (Exception) { }   // the link dropped
        lock (gate)
        {
            registered.Remove(stream);
            hosts.Remove(client);
        }
        client.Close();
    }

    void Handle(NetworkStream host, ushort cmd, byte[] data)
    {
        lock (gate)
        {
            Received.Enqueue(cmd);
            Console.WriteLine($"got 0x{cmd:X4} with {data.Length} bytes");
            switch (cmd)
            {
                case ReadFram:
                {
                    int pos = (int)Get(data, 0, 2), len = Math.Min((int)Get(data, 2, 2), Image.Length - pos);
                    byte[] reply = new byte[4 + len];
                    Put(reply, 0, (uint)pos, 2);
                    Put(reply, 2, (uint)len, 2);
                    Array.Copy(Image, pos, reply, 4, len);
                    Send(host, ReadFram, reply);
                    break;
                }
                case WriteFram:
                    Array.Copy(data, 4, Image, Get(data, 0, 2), Get(data, 2, 2));
                    SendDone(host, cmd);
                    break;
                case ReadAllLog:
                    for (int i = 0; i < Log.Count; i += 16)
                        Send(host, ReadAllLog, Log.Skip(i).Take(16).SelectMany(r => r).ToArray());
                    SendDone(host, cmd);
                    break;
                case SetWifi:
                    SendDone(host, cmd, SetWifiFrom(Encoding.ASCII.GetString(data)));
                    break;
                case Register:
                    if (!registered.Contains(host))
                        registered.Add(host);
                    Send(host, Register, []);
                    break;
                case Deregister:
                    registered.Remove(host);
                    SendDone(host, cmd);
                    break;
                case ReadStatus:
                {
                    byte[] reply = new byte[11];
                    Put(reply, 0, Clock, 4);
                    Array.Copy(Image, 0x28, reply, 4, 4);     // devID
                    reply[8] = Image[0x69];                   // WorkMode
                    Array.Copy(Image, 0x6A, reply, 9, 2);     // targetValue
                    Send(host, ReadStatus, reply);
                    break;
                }
                case WriteStatus:
                    clockOffset = Get(data, 0, 4) - DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                    SendDone(host, cmd);
                    break;
                case WipeLog:
                    Log.Clear();
                    SendDone(host, cmd);
                    break;
                case Restart:
                    SendDone(host, cmd);
                    Console.WriteLine($"restart: firmware {Firmware.Length} bytes, SHA-1 {Convert.ToHexString(SHA1.HashData(Firmware))}");
                    DropHosts();
                    break;
                case UpdateMode:
                    Firmware = [];
                    SendDone(host, cmd);
                    break;
                case WriteFirmware:
                {
                    int offset = (int)Get(data, 0, 4);
                    byte[] firmware = Firmware;
                    if (firmware.Length < offset + data.Length - 4)
                        Array.Resize(ref firmware, offset + data.Length - 4);
                    Array.Copy(data, 4, firmware, offset, data.Length - 4);
                    Firmware = firmware;
                    SendDone(host, cmd);
                    break;
                }
            }
        }
    }

    // 0 set, 1 network not found (no SSID), 2 set failed (not an AT+WSTA=ssid,password command).
    byte SetWifiFrom(string command)
    {
        if (!command.StartsWith("AT+WSTA=") || !command.Contains(','))
            return 2;
        string[] parts = command["AT+WSTA=".Length..].Split(',', 2);
        if (parts[0] == "")
            return 1;
        WifiSsid = parts[0];
        WifiPassword = parts[1];
        return 0;
    }

    void Push()
    {
        lock (gate)
        {
            if (registered.Count == 0)
                return;
            byte[] record = NewRecord(0);
            Log.Add(record);
            foreach (NetworkStream host in registered.ToList())
                Send(host, NewResult, record);
        }
    }

    byte[] NewRecord(int minutesAgo)
    {
        byte[] r = new byte[64];
        ushort target = (ushort)Get(Image, 0x6A, 2);
        ushort torque = (ushort)(target - 5 + random.Next(11));
        Put(r, 0x00, ++count, 4);
        Array.Copy(Image, 0x28, r, 0x04, 4);                 // devID
        Put(r, 0x08, (uint)random.Next(1, 9), 2);            // bolt
        Put(r, 0x0A, Clock - (uint)minutesAgo * 60, 4);
        Put(r, 0x0E, target, 2);
        Put(r, 0x10, 90, 2);
        Put(r, 0x12, torque, 2);
        r[0x14] = Image[0x67];                               // unit
        Put(r, 0x15, (uint)random.Next(60, 120), 2);
        r[0x17] = Image[0x69];                               // mode
        Put(r, 0x18, (uint)random.Next(300, 900), 2);        // run time
        r[0x1A] = (byte)(Math.Abs(torque - target) <= 3 ? 1 : 0);
        return r;
    }

    void DropHosts()
    {
        lock (gate)
        {
            foreach (TcpClient client in hosts)
                client.Close();
            hosts.Clear();
            registered.Clear();
        }
    }

    void SendDone(NetworkStream host, ushort cmd, params byte[] result)
    {
        byte[] data = new byte[2 + result.Length];
        Put(data, 0, cmd, 2);
        result.CopyTo(data, 2);
        Send(host, Done, data);
    }

    static void Send(NetworkStream host, ushort cmd, byte[] data)
    {
        byte[] frame = new byte[6 + data.Length];
        frame[0] = 0xA5;
        frame[1] = 0x5A;
        Put(frame, 2, cmd, 2);
        Put(frame, 4, (uint)data.Length, 2);
        data.CopyTo(frame, 6);
        try
        {
            host.Write(frame);
        }
        catch (Exception) { }   // the host is gone; its reader cleans up
    }

    static uint Get(byte[] b, int pos, int size)
    {
        uint v = 0;
        for (int i = 0; i < size; i++)
            v = v << 8 | b[pos + i];
        return v;
    }

    static void Put(byte[] b, int pos, uint v, int size)
    {
        for (int i = size - 1; i >= 0; i--, v >>= 8)
            b[pos + i] = (byte)v;
    }

    string ReadText(int pos) => Encoding.ASCII.GetString(Image, pos, 16).TrimEnd('\0');

    void WriteText(int pos, string text) => Encoding.ASCII.GetBytes(text).CopyTo(Image, pos);
}
