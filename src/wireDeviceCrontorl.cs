/*
 * A window that drives one device over USB HID. The constructor opens the device at the given
 * path, hooks its disconnect and data-received events, binds controls to the device object and to
 * a devRAM view, and requests the settings image. Replies arrive in deviceDataRec, which copies
 * read blocks into the view's VRAM0 image, turns 64-byte records into devLog items and shows
 * result dialogs, posting work on controls and bound lists through Dispatcher.BeginInvoke. Buttons
 * read and write the image, send the clock, fetch, filter, export and wipe logs, set Wi-Fi, and
 * flash firmware loaded from a file. devView.Logs holds every received log, while searchLogs is
 * the shown and exported subset.
 */
using MahApps.Metro.Controls.Dialogs;
using Microsoft.Win32;
using NativeWifi;
using NativeWifi.Wlan;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using proto.devStatue;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using OBSAREN.CCCD;
using OBSAREN.CCCD.ViewModel;
using OBSAREN.CCCD.Obsaren;
using static OBSAREN.CCCD.CCCD;
using VRAM;
using MahApps.Metro.Controls;

namespace taldeZo._0
{
    /// <summary>
    /// wireDeviceCrontorl.xaml 的交互逻辑
    /// </summary>
    public partial class wireDeviceCrontorl : MetroWindow
    {
        /// <summary>
        /// Bound to LogGrid and the source for export; holds either a copy of devView.Logs or only
        /// the entries inside the chosen time range.
        /// </summary>
        public ObservableCollection<devLog> searchLogs = new ObservableCollection<devLog>();//搜索的Log数组
        /// <summary>
        /// Created in USB HID mode, opened by the constructor and closed when the window closes.
        /// </summary>
        public devContorl wireDev = new devContorl(devContorl.MODE_USB_HID);//设备

        /// <summary>
        /// Every dialog takes its localized text from getLanguageString on this window, so it must
        /// be set before any handler runs.
        /// </summary>
        MainWindow owner;//父窗口
        /// <summary>
        /// Set to the first wireless interface each time networks are searched.
        /// </summary>
        NativeWifi.WlanClient.WlanInterface WlanIface;//适配器

        /// <summary>
        /// Holds the VRAM0 byte image plus the preset and log collections that the controls bind
        /// to.
        /// </summary>
        VRAM.devRAM devView = new VRAM.devRAM();//视图
        /// <summary>
        /// One entry per SSID, kept across searches and sorted by signal quality to fill the SSID
        /// list.
        /// </summary>
        List<WlanAvailableNetwork> NetWorkList = new List<WlanAvailableNetwork>();
        /// <summary>
        /// Stays empty until a firmware file is loaded, and programming returns at once while it is
        /// empty.
        /// </summary>
        Byte[] FW_array = new byte[0];//固件数组
        public wireDeviceCrontorl(string hidPath,MainWindow _owner)
        {
           
            owner = _owner;
            InitializeComponent();

            // Opens the path only when the device object reports no connection.
            if (wireDev.Connected == false)
            {
                wireDev.Open(hidPath);
                
            }
            // Both handlers are hooked before any request is sent, so the first read reply is not
            // missed.
            wireDev.hid.disconnectEvent += deviceDisconnect;
            wireDev.hid.dataReceived += deviceDataRec;
            //数据绑定建立
            connectStatue.DataContext = wireDev;
            readUsrSet.DataContext = wireDev;
            writeUsrSet.DataContext = wireDev;
            readDevLogAll.DataContext = wireDev;
            setWifiBT.DataContext = wireDev;

            ModeName.DataContext = devView;
            FacName.DataContext = devView;
            Min_Torque.DataContext = devView;
            Max_Torque.DataContext = devView;
            Min_Gear.DataContext = devView;
            Max_Gear.DataContext = devView;
            SN_num.DataContext = devView;
            MD_num.DataContext = devView;

            // The lists use the view's preset collections directly, so changes to those
            // collections show without rebinding.
            tqPresetList.DataContext = devView;
            tqPresetList.ItemsSource = devView.tqPre;
            gearPresetList.DataContext = devView;
            gearPresetList.ItemsSource = devView.gearPre;
            Mod3_PersetNum.DataContext = devView;
            Auto_Reverse_Run.DataContext = devView;
            PassA1.DataContext = devView;
            PassA2.DataContext = devView;
            PassA3.DataContext = devView;
            language.DataContext = devView;
            hard_joint_flag.DataContext = devView;
            Unit.DataContext = devView;
            time_sync.DataContext = devView;
            targetValue.DataContext = devView;
            workID.DataContext = devView;
            WorkMode.DataContext = devView;
            devID.DataContext = devView;
            BinProgram.DataContext = devView;
            restart_dev.DataContext = devView;

            LogGrid.ItemsSource = searchLogs;

            // Sends the same read as the read button, so the fields fill as soon as the window
            // opens.
            wireDev.readFram(0, 529);
        }
        /// <summary>
        /// Dispatches on msg.cmd and always returns the message through return_msg; status and log
        /// replies come back with dataLen set to 0, and log replies also with recDone cleared.
        /// </summary>
        void deviceDataRec(MsgObjTypeDef msg, out MsgObjTypeDef return_msg)
        {
            // A completion notice: its first two data bytes hold the finished command big-endian,
            // so bytes 0x12 and 0x34 give 0x12 * 256 + 0x34 = 0x1234.
            if(msg.cmd==DEV_REC_DONE)
            {
                
                int thisCmd = msg.data[0] * 256 + msg.data[1];
                if(thisCmd == USR_READ_ALL_LOG)
                {
                    Dispatcher.BeginInvoke(new Action(() => {
                        DialogManager.ShowMessageAsync(this, owner.getLanguageString("success"), "Tips:\r\n"+ owner.getLanguageString("read_log_tips"));//读取成功                
                    }), null);
                }
                if(thisCmd== USR_SET_WIFI)
                {
                    string messageBoxStr = "";
                    // The third byte is a result code from 0 to 3; any other value leaves the
                    // title empty.
                    if (msg.data[2] == 0)
                        messageBoxStr = owner.getLanguageString("set_wifi_success");
                    else if (msg.data[2] == 1)
                        messageBoxStr = owner.getLanguageString("wifi_notfound");
                    else if (msg.data[2] == 2)
                        messageBoxStr = owner.getLanguageString("set_wifi_fail");
                    else if (msg.data[2] == 3)
                        messageBoxStr = owner.getLanguageString("reboot_wifi_fail");
                    Dispatcher.BeginInvoke(new Action(() => {
                        DialogManager.ShowMessageAsync(this, messageBoxStr, "");
                    }), null);
                }
            }
            else if (msg.cmd == FAC_READ_FRAM)
            {
                // The reply starts with a big-endian offset and length. For example, 0x00 0x5E
                // 0x01 0x00 gives pos 94 and len 256, and the copy needs 94 + 256 = 350 to fit in
                // the image and 4 + 256 = 260 to fit in the data.
                Byte[] _vram = devView.VRAM0;
                int pos = msg.data[0] * 256 + msg.data[1];
                int len = msg.data[2] * 256 + msg.data[3];
                if (_vram != null && pos + len <= _vram.Length && 4 + len <= msg.data.Length)
                {
                    Array.Copy(msg.data, 4, _vram, pos, len);
                    // Assigns the array back through the property, so the setter runs with the
                    // updated bytes.
                    devView.VRAM0 = _vram;
                    Dispatcher.BeginInvoke(new Action(() => {
                        try
                        {
                            // Errors while refreshing the grids are swallowed so a bad block
                            // cannot end the dispatcher call.
                            devView.updateListGrid();
                        }
                        catch
                        {

                        }
                 

                    }), null);
                }
            }
            else if (msg.cmd == USR_READ_STATUE)
            {
                // Status replies are only acknowledged here; nothing is shown.
                msg.dataLen = 0;
            }

            else if (msg.cmd == USR_READ_ALL_LOG)
            {
                msg.recDone = false;
                // Walks whole 64-byte records, also bounded by the data array: dataLen 200 gives 3
                // records, and the last 8 bytes are ignored.
                for (int i = 0; i < (msg.dataLen / 64) && (i + 1) * 64 <= msg.data.Length; i++)
                {
                    Byte[] record = new Byte[64];
                    Array.Copy(msg.data, i * 64, record, 0, 64);
                    // Records whose first two bytes are both 0xFF are skipped.
                    if (record[0] == 0xff && record[1] == 0xff)
                        continue;
                    try
                    {
                        // A record that the devLog constructor rejects with an exception is
                        // dropped and the loop goes on.
                        VRAM.devLog newLog = new VRAM.devLog(record);
                        // Each log goes into both lists, so after a full read the shown list
                        // equals the full one until a search filters it.
                        Dispatcher.BeginInvoke(new Action(() => {
                            devView.Logs.Add(newLog);
                            searchLogs.Add(newLog);
                        }), null);
                    }
                    catch
                    {
                    }
                }
                msg.dataLen = 0;

            }
            return_msg = msg;
        }
        //读取按钮
        private void readUsrSet_Click(object sender, RoutedEventArgs e)
        {

            // Same request as in the constructor; the reply overwrites the matching bytes of
            // VRAM0.
            wireDev.readFram(0, 529);
        }
        //参数写入按键
        private void writeUsrSet_Click(object sender, RoutedEventArgs e)
        {
            // Writes bytes 0x5E up to 0x211 (529) of the image: the user block. The factory block
            // 0x00 to 0x5D is left alone.
            wireDev.writeFram(0x005e, 0x211, devView.VRAM0);
        }

        private void readStatue_Click(object sender, RoutedEventArgs e)
        {
            wireDev.readStatue();
        }

        private void writeStatue_Click(object sender, RoutedEventArgs e)
        {
            // Sends a status whose time is seconds since 1970-01-01 UTC. localEpoch is that
            // instant in local clock time, so now minus localEpoch is the elapsed time.
            // Milliseconds are rounded and then divided by 1000 with truncation, so 1500.6 ms
            // gives 1501 and then 1 second.
            devStatue t = new proto.devStatue.devStatue();
            DateTime date1970 = new DateTime(1970, 1, 1, 0, 0, 0, 0);
            DateTime now = DateTime.Now;
            TimeZone localZone = TimeZone.CurrentTimeZone;
            DateTime localEpoch = localZone.ToLocalTime(date1970);
            Int64 ts = (Int64)Math.Round((now - localEpoch).TotalMilliseconds, MidpointRounding.AwayFromZero);
            t.time = (UInt32)(ts / 1000);
            wireDev.writeStatue(t);

        }

        void devTimeLocalTime(object sender, RoutedEventArgs e)
        {

        }

        private void readDevLogAll_Click(object sender, RoutedEventArgs e)
        {
            // Clears the local cache and the shown list so that log replies to this request are
            // appended to empty lists.
            devView.Logs.Clear();
            searchLogs.Clear();
            // The log replies are collected by deviceDataRec, and the completion notice for this
            // command shows the success dialog.
            wireDev.readAddLogs();
        }

        private void MetroWindow_Closing_1(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Closing the window also closes the device connection.
            wireDev.Close();
        }

        private void searchLog_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                DateTime date1970 = new DateTime(1970, 1, 1, 0, 0, 0, 0);
                TimeZone localZone = TimeZone.CurrentTimeZone;
                DateTime localEpoch = localZone.ToLocalTime(date1970);
                // Uses the same epoch conversion as writeStatue_Click. If either date is unset,
                // .Value throws before the list is cleared, and the catch leaves the shown list as
                // it was.
                UInt32 startValue = (UInt32)((Int64)Math.Round((startDate.SelectedDateTime.Value - localEpoch).TotalMilliseconds, MidpointRounding.AwayFromZero) / 1000);
                UInt32 endValue = (UInt32)((Int64)Math.Round((endDate.SelectedDateTime.Value - localEpoch).TotalMilliseconds, MidpointRounding.AwayFromZero) / 1000);
                searchLogs.Clear();
                foreach (devLog t in devView.Logs)
                {
                    // Both bounds are exclusive, so a log stamped exactly at the start or end
                    // second is left out.
                    if (t.logData.log_stamp > startValue && t.logData.log_stamp < endValue)
                        searchLogs.Add(t);
                }
                
            }
            catch
            {

            }

        }

        private void clearSearchBT_Click(object sender, RoutedEventArgs e)
        {
            // Restores the full log list after a search.
            searchLogs.Clear();
            foreach (devLog t in devView.Logs)
            {
                searchLogs.Add(t);
            }
        }



        private void expordLogBT_Click(object sender, RoutedEventArgs e)
        {
            SaveFileDialog savefile = new SaveFileDialog();
            savefile.Filter = "Excel Files (*.xls)|*.xls|Csv Files (*.csv)|*.csv";
            savefile.FilterIndex = 1;
            savefile.AddExtension = true;
            //设置默认文件类型显示顺序 
            savefile.RestoreDirectory = false;
            //保存对话框是否记忆上次打开的目录 
            if (savefile.ShowDialog() == true)
            {
                try
                {
                    //将内存上的device全部写入到文件中

                    FileStream f_log = new FileStream(savefile.FileName, FileMode.Create);
                    // FilterIndex is 1-based: 1 is the .xls filter and 2 is the .csv filter.
                    if (savefile.FilterIndex == 1)
                    {
                        #region export excel
                        try
                        {
                            HSSFWorkbook hssfworkbook = new HSSFWorkbook();
                            hssfworkbook.CreateSheet("Sheet1");
                            ISheet sheet = hssfworkbook.GetSheet("Sheet1");
                            // Row 0 holds the headers, then one row per shown log, so 5 logs need
                            // 6 rows.
                            for (int i = 0; i < searchLogs.Count + 1; i++)
                            {
                                sheet.CreateRow(i);
                            }
                            IRow row1 = sheet.GetRow(0);
                            HSSFCell[] newcell = new HSSFCell[LogGrid.Columns.Count];
                            for (int i = 0; i < LogGrid.Columns.Count; i++)
                            {
                                newcell[i] = (HSSFCell)row1.CreateCell(i);
                            }
                            //写入标题
                            for (int j = 0; j < LogGrid.Columns.Count; j++)
                            {
                                // Headers come from the grid column headers and are cast to
                                // string.
                                newcell[j].SetCellValue((string)LogGrid.Columns[j].Header);
                            }

                            for (int i = 0; i < searchLogs.Count; i++)
                            {

                                IRow hrow = sheet.GetRow(i + 1);
                                // Data rows always get 12 cells in a fixed order taken from the
                                // log properties, not from the grid columns.
                                newcell = new HSSFCell[12];
                                for (int j = 0; j < 12; j++)
                                {
                                    newcell[j] = (HSSFCell)hrow.CreateCell(j);
                                }
                                newcell[0].SetCellValue(searchLogs[i].log_count);
                                newcell[1].SetCellValue(searchLogs[i].log_devId);
                                newcell[2].SetCellValue(searchLogs[i].log_boltNumber);
                                newcell[3].SetCellValue(searchLogs[i].log_stamp.ToString());
                                newcell[4].SetCellValue(searchLogs[i].log_targetTQ);
                                newcell[5].SetCellValue(searchLogs[i].log_targetAG);
                                newcell[6].SetCellValue(searchLogs[i].log_TQ);
                                newcell[7].SetCellValue(searchLogs[i].log_unit);
                                newcell[8].SetCellValue(searchLogs[i].log_AG);
                                newcell[9].SetCellValue(searchLogs[i].log_mode);
                                newcell[10].SetCellValue(searchLogs[i].log_runTime);
                                newcell[11].SetCellValue(searchLogs[i].log_result);
                            }
                            hssfworkbook.Write(f_log);
                            f_log.Close();
                            hssfworkbook.Close();
                        }
                        catch (Exception excp)
                        {
                            // The file is closed, the error message is shown and the method
                            // returns, so the success dialog is skipped.
                            f_log.Close();
                            DialogManager.ShowMessageAsync(this, owner.getLanguageString("fail") + "!", excp.Message);
                            return;

                        }


                        #endregion
                    }
                    else if (savefile.FilterIndex == 2)
                    {
                        #region export csv
                        try
                        {
                            {
                                // Each field, headers included, is followed by a comma, so every
                                // line ends with a trailing comma before the CRLF.
                                string csv = "";
                                for (int i = 0; i < LogGrid.Columns.Count; i++)
                                    csv += (string)LogGrid.Columns[i].Header + ",";
                                csv += "\r\n";
                                for (int i = 0; i < searchLogs.Count; i++)
                                {
                                    csv += searchLogs[i].log_count + ",";
                                    csv += searchLogs[i].log_devId + ",";
                                    csv += searchLogs[i].log_boltNumber + ",";
                                    csv += searchLogs[i].log_stamp.ToString() + ",";
                                    csv += searchLogs[i].log_targetTQ + ",";
                                    csv += searchLogs[i].log_targetAG + ",";
                                    csv += searchLogs[i].log_TQ + ",";
                                    csv += searchLogs[i].log_unit + ",";
                                    csv += searchLogs[i].log_AG + ",";
                                    csv += searchLogs[i].log_mode + ",";
                                    csv += searchLogs[i].log_runTime + ",";
                                    csv += searchLogs[i].log_result + ",";
                                    csv += "\r\n";
                                }      

                                // Encoding.Default is the system's default code page on .NET
                                // Framework, so the bytes depend on the machine's settings.
                                byte[] csvBytes = Encoding.Default.GetBytes(csv);
                                f_log.Write(csvBytes, 0, csvBytes.Length);
                                f_log.Close();
                            }

                        }
                        catch (Exception excp)
                        {
                            f_log.Close();
                            DialogManager.ShowMessageAsync(this, owner.getLanguageString("fail") + "!", excp.Message);
                            return;
                        }


                        #endregion
                    }
                    
                    // Reached only when neither export branch returned early.
                    DialogManager.ShowMessageAsync(this, owner.getLanguageString("success") + "!", "");
                }
                catch (Exception excp)
                {
                    // Catches errors from creating the file itself, before either branch runs.
                    DialogManager.ShowMessageAsync(this, owner.getLanguageString("fail") + "!", excp.Message);
                }

            }
        }

        private async void unLockBT_Click(object sender, RoutedEventArgs e)
        {

           
        }

        private void readUsrSetBT_Click(object sender, RoutedEventArgs e)
        {
            
        }

        private void copyUnlockSN_Click(object sender, RoutedEventArgs e)
        {
            // The second argument keeps the text on the clipboard after the program exits.
            Clipboard.SetDataObject(unlockSN.Text, true);
        }

        private async void wipeLog_Click(object sender, RoutedEventArgs e)
        {
            // The confirm dialog uses the window's color scheme and localized button text.
            MetroDialogSettings set = new MetroDialogSettings
            {
                AffirmativeButtonText = owner.getLanguageString("clear"),
                NegativeButtonText = owner.getLanguageString("cancel"),
                ColorScheme = this.MetroDialogOptions.ColorScheme
            };
            // The wipe is sent only when the user picks the affirmative button; cancel or closing
            // the dialog sends nothing.
            if (await DialogManager.ShowMessageAsync(this, owner.getLanguageString("warring") + "！", owner.getLanguageString("clear_log_tips"), MessageDialogStyle.AffirmativeAndNegative, set) == MessageDialogResult.Affirmative)
            {
                wireDev.wipeAllLog();
            }
        }

        void deviceDisconnect()
        {
            // Posted to the UI thread. It shows the notice and closes the window, and any error
            // there is swallowed.
            Dispatcher.BeginInvoke(new Action(() => {
                try
                {
                    DialogManager.ShowMessageAsync(this, owner.getLanguageString("dev_disconnect"), "");
                    this.Close();
                }
                catch
                {

                }

            }), null);


        }

        private void setWifiBT_Click(object sender, RoutedEventArgs e)
        {
            // Nothing is sent unless both the SSID and the password are non-empty.
            if (wifiUUID.Text != "" && wifiPSW.Text != "")
            {
                // Sends an AT command, such as AT+WSTA=Lab,pw for SSID Lab and password pw. The
                // device's answer arrives as a completion notice for USR_SET_WIFI.
                wireDev.wifiCmd("AT+WSTA=" + wifiUUID.Text + "," + wifiPSW.Text);
            }

        }

        private void searchWifiBT_Click(object sender, RoutedEventArgs e)
        {

            try
            {
                //// Retrieves a list of all available networks.
                WlanClient wlanClient = new WlanClient();
                // Only the first wireless interface is used; with none present the indexer throws
                // and the failure dialog is shown.
                WlanIface = wlanClient.Interfaces[0];
                foreach (WlanAvailableNetwork network in WlanIface.GetAvailableNetworkList(0))
                {
                    string ssid = WlanHelper.GetStringForSSID(network.dot11Ssid);

                    // Skips SSIDs already in the list, so repeated searches do not add duplicates.
                    if (!wifiUUID.Items.Contains(ssid))
                    {
                        wifiUUID.Items.Add(ssid);
                        NetWorkList.Add(network);

                    }
                }
                //按信号从大到小排序
                NetWorkList.Sort(delegate (WlanAvailableNetwork a, WlanAvailableNetwork b)
                {
                    // Comparing b to a sorts by descending signal quality, so 80 comes before 45.
                    return b.wlanSignalQuality.CompareTo(a.wlanSignalQuality);
                });
                // Rebuilds the list in sorted order and selects the strongest network.
                wifiUUID.Items.Clear();
                foreach (WlanAvailableNetwork t in NetWorkList)
                {
                    wifiUUID.Items.Add(WlanHelper.GetStringForSSID(t.dot11Ssid));
                }
                if (wifiUUID.Items.Count > 0)
                    wifiUUID.SelectedIndex = 0;
            }
            catch
            {
                DialogManager.ShowMessageAsync(this, owner.getLanguageString("wifi_search_fail"), "");
            }
        }

        private void BinSelect_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog openFile = new OpenFileDialog();
            openFile.Filter = "Firmware(*.ug)|*.ug|All(*.*)|*.*";
            if (openFile.ShowDialog() == true)
            {
                // Opened for reading only, so a read-only file or one open in another program
                // loads too.
                using (FileStream fs = new FileStream(openFile.FileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    // Loads the whole file into memory in one read.
                    this.FW_array = new byte[fs.Length];
                    fs.Read(FW_array, 0, (int)fs.Length);
                }
                FileInfo FW_info = new FileInfo(openFile.FileName);
                BinFileName.Content = FW_info.Name;
                Bindatetime.Content = FW_info.CreationTime;
                SHA1CryptoServiceProvider sha1 = new SHA1CryptoServiceProvider();
                // The SHA-1 digest is shown as uppercase hex without dashes, so "A1-B2" becomes
                // "A1B2".
                BinHash.Content = BitConverter.ToString(sha1.ComputeHash(FW_array)).Replace("-","");
            }
        }

        /// <summary>
        /// Flashes the loaded firmware. It shows a progress dialog, switches the device into update
        /// mode, waits for Transable, writes the image, polls progress until Transable is set
        /// again, then restarts the device and closes the window.
        /// </summary>
        private async void BinProgram_Click(object sender, RoutedEventArgs e)
        {
            
                if (FW_array.Length == 0)
                {
                    
                    return;
                }
                ProgressDialogController controller = null;
                try
                {
                    MetroDialogSettings metroSetting = new MetroDialogSettings();
                    metroSetting.AnimateShow = false;
                    metroSetting.AnimateHide = false;
                    // The progress dialog cannot be cancelled and has no animations, and the next
                    // step waits 2 seconds before the switch.
                    controller = await DialogManager.ShowProgressAsync(this, "Clear backup", "", false, metroSetting);
                    await Task.Delay(2000);
                    controller.SetIndeterminate();
                    controller.SetCancelable(false);
                    // Update mode is requested first, and the write starts only after the device
                    // reports Transable.
                    wireDev.setUpdataMode();
                    // Waits without blocking the UI thread, so a disconnect notice can still be shown.
                    while (!wireDev.Transable) await Task.Delay(10);
                    controller.SetTitle("Programming, please wait");
                    // Blocks the UI thread for 500 ms before the write starts.
                    Thread.Sleep(500);
                    wireDev.writeFW(this.FW_array);
                    // Polls once a second while the write runs. pos_progress is a fraction, so
                    // 0.375 shows as "Completed: 37%".
                    while (!wireDev.Transable)
                    {
                        double rate = wireDev.pos_progress;
                        controller.SetProgress(rate);
                        controller.SetMessage(@"Completed: " + ((int)(rate * 100)).ToString() + "%");
                        await Task.Delay(1000);
                    }
                    // The restart is sent only after the user dismisses the success message.
                    await DialogManager.ShowMessageAsync(this, @"Success!", @"Click OK to restart device");
                    wireDev.restart();
                    await controller.CloseAsync();
                    this.Close();
                }
                catch (Exception excp)
                {
                    // The progress dialog is closed and the error shown.
                    if (controller != null)
                        await controller.CloseAsync();
                    await DialogManager.ShowMessageAsync(this, owner.getLanguageString("fail") + "!", excp.Message);
                }

            
        }

        private void Restart_dev_Click(object sender, RoutedEventArgs e)
        {
            // Sends the restart command without confirmation and leaves the window open.
            wireDev.restart();
        }
    }
}
