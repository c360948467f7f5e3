using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using HidSharp;

namespace OBSAREN.CCCD
{
    /// <summary>
    /// The USB HID link. Each output report is report id 0 and the next bytes of the frame; the
    /// report id of each input report is dropped before parsing.
    /// </summary>
    public class hidPort : devPort
    {
        // The tool's USB vendor and product ids.
        const int VENDOR_ID = 0x0483;
        const int PRODUCT_ID = 0x5750;

        public ObservableCollection<string> pathList = new ObservableCollection<string>();
        HidStream stream;
        int outLen;
        int inLen;

        public void Search()
        {
            pathList.Clear();
            foreach (HidDevice dev in DeviceList.Local.GetHidDevices(VENDOR_ID, PRODUCT_ID))
                pathList.Add(dev.DevicePath);
        }

        public void Open(string path)
        {
            HidDevice dev = DeviceList.Local.GetHidDevices(VENDOR_ID, PRODUCT_ID).First(d => d.DevicePath == path);
            outLen = dev.GetMaxOutputReportLength();
            inLen = dev.GetMaxInputReportLength();
            stream = dev.Open();
            // A read that times out is not a dropped link: wait for reports as long as it takes.
            stream.ReadTimeout = Timeout.Infinite;
            start();
        }

        protected override void write(byte[] frame)
        {
            for (int pos = 0; pos < frame.Length; pos += outLen - 1)
            {
                byte[] report = new byte[outLen];
                Array.Copy(frame, pos, report, 1, Math.Min(outLen - 1, frame.Length - pos));
                stream.Write(report);
            }
        }

        protected override byte[] read()
        {
            byte[] report = new byte[inLen];
            int n = stream.Read(report, 0, report.Length);
            return report.Skip(1).Take(n - 1).ToArray();
        }

        protected override void closeLink()
        {
            stream.Close();
        }
    }
}
