using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using DeviceStandIn;
using OBSAREN.CCCD.ViewModel;
using proto.devStatue;
using VRAM;
using Xunit;
using static OBSAREN.CCCD.CCCD;

namespace tests
{
    /// <summary>
    /// Each job of the device windows through devContorl over Wi-Fi, against the tool stand-in
    /// started in-process on the program's port; one at a time.
    /// </summary>
    [Collection("tool")]
    public class ToolJobTests : IDisposable
    {
        Tool tool = new Tool(300);
        devContorl dev = new devContorl(devContorl.MODE_WIFI_TCP);
        BlockingCollection<MsgObjTypeDef> got = new BlockingCollection<MsgObjTypeDef>();
        // Transable as each DEV_REC_DONE reaches the window, before devContorl sees it.
        ConcurrentQueue<bool> transableAtDone = new ConcurrentQueue<bool>();

        public ToolJobTests()
        {
            tool.Start();
            dev.wifi.dataReceived += deviceDataRec;
            dev.Open("127.0.0.1");
        }

        public void Dispose()
        {
            dev.Close();
            tool.Stop();
        }

        void deviceDataRec(MsgObjTypeDef msg, out MsgObjTypeDef return_msg)
        {
            if (msg.cmd == DEV_REC_DONE)
                transableAtDone.Enqueue(dev.Transable);
            got.Add(msg);
            return_msg = msg;
        }

        MsgObjTypeDef next(UInt16 cmd)
        {
            MsgObjTypeDef msg;
            while (got.TryTake(out msg, 5000))
                if (msg.cmd == cmd)
                    return msg;
            throw new TimeoutException("no frame 0x" + cmd.ToString("X4"));
        }

        // The tool's DEV_REC_DONE for cmd.
        MsgObjTypeDef done(UInt16 cmd)
        {
            while (true)
            {
                MsgObjTypeDef msg = next(DEV_REC_DONE);
                if (getBE(msg.data, 0, 2) == cmd)
                    return msg;
            }
        }

        static void until(Func<bool> condition)
        {
            for (int i = 0; i < 100 && !condition(); i++)
                Thread.Sleep(50);
            Assert.True(condition());
        }

        [Fact]
        public void OpenAndRegister_ResultsArePushed_AndOpenWithoutToolThrows()
        {
            dev.regdevice();
            next(USR_REG_DEVICE);
            MsgObjTypeDef result = next(0x2004);
            Assert.Equal(64, result.dataLen);
            Assert.Equal(64, result.data.Length);

            tool.Stop();
            Assert.ThrowsAny<SocketException>(() => new devContorl(devContorl.MODE_WIFI_TCP).Open("127.0.0.1"));
        }

        [Fact]
        public void ReadSettings_FillsTheImageAndItsProperties()
        {
            dev.readFram(0, 529);
            MsgObjTypeDef msg = next(FAC_READ_FRAM);
            Assert.Equal(0u, getBE(msg.data, 0, 2));
            Assert.Equal(529u, getBE(msg.data, 2, 2));
            Assert.Equal(tool.Image, msg.data.Skip(4).ToArray());

            // As the USB window's handler copies the reply in.
            devRAM devView = new devRAM();
            int changes = 0;
            devView.PropertyChanged += (s, e) => changes++;
            byte[] _vram = devView.VRAM0;
            Array.Copy(msg.data, 4, _vram, 0, 529);
            devView.VRAM0 = _vram;
            Assert.Equal(1, changes);
            Assert.Equal("Stand-in Tools", devView.FacName);
            Assert.Equal("SN0000123", devView.SN_num);
            Assert.Equal(200, devView.Max_Torque);
            Assert.Equal(20240917u, devView.devID);
            Assert.Equal(2222, devView.PassA2);
            Assert.Equal(1, devView.Unit);
            Assert.True(devView.hard_joint_flag);
            Assert.Equal(77u, devView.workID);
        }

        [Fact]
        public void WriteSettings_WritesTheUserBlockOnly()
        {
            byte[] image = (byte[])tool.Image.Clone();
            image[0x00] ^= 0xFF;
            image[0x5E] ^= 0xFF;
            image[0x210] ^= 0xFF;
            dev.writeFram(0x005e, 0x211, image);
            done(FAC_WRITE_FRAM);

            dev.readFram(0, 529);
            byte[] back = next(FAC_READ_FRAM).data.Skip(4).ToArray();
            Assert.Equal(image.Skip(0x5E), back.Skip(0x5E));
            Assert.NotEqual(image[0x00], back[0x00]);
        }

        [Fact]
        public void ReadAllLogs_ThenWipe_LeavesNone()
        {
            dev.readAddLogs();
            MsgObjTypeDef msg = next(USR_READ_ALL_LOG);
            Assert.Equal(0, msg.dataLen % 64);
            Assert.Equal(tool.Log.Count, msg.dataLen / 64);
            done(USR_READ_ALL_LOG);

            dev.wipeAllLog();
            done(USR_WIPE_LOG);
            dev.readAddLogs();
            MsgObjTypeDef after;
            Assert.True(got.TryTake(out after, 5000));
            Assert.Equal(DEV_REC_DONE, after.cmd);
        }

        [Fact]
        public void SetWifi_ReportsTheToolsResult()
        {
            dev.wifiCmd("AT+WSTA=shop-floor,secret");
            Assert.Equal(0, done(USR_SET_WIFI).data[2]);
            Assert.Equal("shop-floor", tool.WifiSsid);

            dev.wifiCmd("AT+WSCAN");
            Assert.NotEqual(0, done(USR_SET_WIFI).data[2]);
        }

        [Fact]
        public void ClockSync_ThenStatus_ShowsTheTime()
        {
            bool raised = false;
            dev.PropertyChanged += (s, e) => raised |= e.PropertyName == "statue";
            uint time = (uint)DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 86400;
            dev.writeStatue(new devStatue { time = time });
            done(USR_WRITE_STATUE);

            dev.readStatue();
            until(() => dev.statue != null);
            Assert.InRange(dev.statue.time, time, time + 2);
            Assert.Equal(20240917u, dev.statue.devID);
            Assert.Equal(120, dev.statue.targetValue);
            Assert.True(raised);
        }

        [Fact]
        public void Restart_DropsTheLink()
        {
            ManualResetEventSlim dropped = new ManualResetEventSlim();
            dev.wifi.disconnectEvent += dropped.Set;
            dev.restart();
            done(USR_RESTART);
            Assert.True(dropped.Wait(5000));
            Assert.False(dev.Connected);
        }

        [Fact]
        public void Firmware_UpdateModeThenProgram()
        {
            dev.setUpdataMode();
            until(() => dev.Transable);

            byte[] fw = new byte[5000];
            new Random(7).NextBytes(fw);
            dev.writeFW(fw);
            until(() => dev.Transable);
            Assert.Equal(1.0, dev.pos_progress);
            Assert.Equal(fw, tool.Firmware);
            // False from each call until the tool's last reply: one for the mode, 20 chunks.
            Assert.Equal(21, transableAtDone.Count);
            Assert.DoesNotContain(true, transableAtDone);
        }

        [Fact]
        public void Close_StillSendsTheDeregistration()
        {
            bool dropped = false;
            dev.wifi.disconnectEvent += () => dropped = true;
            dev.regdevice();
            dev.deregdevice();
            dev.Close();
            until(() => tool.Received.Contains(USR_DEREG_DEVICE));
            Assert.False(dropped);
        }
    }
}
