/*
 * Connects a window to one wireless device over TCP through devContorl, shows the latest result
 * and a grid of logs, and exports those logs to a file. The constructor hooks deviceDataRec to the
 * connection's dataReceived event and binds the controls. The Loaded handler then opens the
 * connection, registers and starts a heartbeat timer. Incoming frames reach deviceDataRec on the
 * receiving thread, which queues every change to the UI onto the Dispatcher. The heartbeat keeps
 * rescheduling itself until Closing stops it, deregisters and closes the connection. The export
 * reads the same devView.Logs list that the grid shows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Net.Sockets;

using OBSAREN.CCCD;
using OBSAREN.CCCD.ViewModel;

using MahApps.Metro.Controls;
using System.ComponentModel;
using MahApps.Metro.Controls.Dialogs;
using VRAM;
using System.Timers;

namespace taldeZo._0
{
    public partial class wirelessDeviceCrontorl : MetroWindow
    {
        /// <summary>
        /// This one connection, created in WiFi TCP mode, is shared by the receive callback, the
        /// heartbeat, the status button and the closing handler.
        /// </summary>
        public devContorl tcpDev = new devContorl(devContorl.MODE_WIFI_TCP);
        /// <summary>
        /// Holds the address given to the constructor; it is only used when the Loaded handler
        /// calls Open.
        /// </summary>
        private string ipAddr = "";
        /// <summary>
        /// Supplies the localized text for every dialog through getLanguageString.
        /// </summary>
        private MainWindow owner;
        /// <summary>
        /// Registration is requested here once before the connection is opened, and again after
        /// Open in the Loaded handler.
        /// </summary>
        public wirelessDeviceCrontorl(string ipPath, MainWindow _owner)
        {
            owner = _owner;
            InitializeComponent();
            // Subscribing before Open means frames from the connection opened in Loaded already
            // reach deviceDataRec.
            tcpDev.wifi.dataReceived += deviceDataRec;
            ipAddr = ipPath;
            // The grid and the export both read devView.Logs.
            LogGrid.ItemsSource = devView.Logs;
            // Each result field binds to SingleLog; a new result points them at the new one.
            log_count.DataContext = SingleLog;
            log_TQ.DataContext = SingleLog;
            log_AG.DataContext = SingleLog;
            log_unit.DataContext = SingleLog;
            log_stamp.DataContext = SingleLog;
            log_mode.DataContext = SingleLog;
            log_targetTQ.DataContext = SingleLog;
            log_targetAG.DataContext = SingleLog;
            log_result.DataContext = SingleLog;
            // The status controls bind to the connection object itself, not to a log.
            connectStatue.DataContext = tcpDev;
            devID.DataContext = tcpDev;
            WorkMode.DataContext = tcpDev;
            targetValue.DataContext = tcpDev;
            tcpDev.regdevice();
        }
        /// <summary>
        /// Runs on whichever thread raises dataReceived and hands the message back through
        /// return_msg. Only two commands are handled: 0x2004 carries one result and
        /// USR_READ_ALL_LOG carries many. Any other command comes back unchanged.
        /// </summary>
        private void deviceDataRec(CCCD.MsgObjTypeDef msg, out CCCD.MsgObjTypeDef return_msg)
        {
            // Completion frames and registration replies pass through unchanged.
            if(
                msg.cmd != CCCD.DEV_REC_DONE&&
                msg.cmd != CCCD.USR_REG_DEVICE
                )
            {
                // The parsing and UI work is queued to the Dispatcher, because controls may only
                // be touched on the UI thread. The acknowledgement below is sent at once, without
                // waiting for that work.
                if(msg.cmd == 0x2004)
                {
                    base.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            try{
                                // Two separate devLog instances are built from the same bytes: one
                                // goes into the grid and one feeds the detail fields.
                                devLog getLog = new devLog(msg.data);
                                SingleLog = new devLog(msg.data);
                                foreach (FrameworkElement field in new FrameworkElement[] { log_count, log_TQ, log_AG, log_unit, log_stamp, log_mode, log_targetTQ, log_targetAG, log_result })
                                    field.DataContext = SingleLog;
                                // Entries are matched by log_count, and the first match is removed
                                // before the new one is appended. A resent result therefore is not
                                // duplicated but moves to the end. For example, counts 3,4,5
                                // followed by a new 4 become 3,5,4.
                                List<devLog> repLog = devView.Logs.Where(x => x.log_count == getLog.log_count).ToList();
                                if (repLog.Count > 0)
                                {
                                    devView.Logs.Remove(repLog[0]);
                                }
                                devView.Logs.Add(getLog);
                            }catch{

                            }
                        }
                    ));
                    // The acknowledgement sends the payload "1" under REC_DONE.
                    tcpDev.wifi.pos_msg(Encoding.Default.GetBytes("1"), CCCD.REC_DONE, 10);
                    // The returned message reports a data length of zero once its payload has been
                    // handled.
                    msg.dataLen = 0;
                }else if(msg.cmd == CCCD.USR_READ_ALL_LOG)
                {
                    // For the bulk read, the returned message has recDone set to false.
                    msg.recDone = false;
                    // The payload is split into 64-byte records, and integer division drops any
                    // trailing partial record. For example, a dataLen of 200 yields 3 records from
                    // bytes 0–191, and the last 8 bytes are ignored.
                    for(int i = 0; i < (msg.dataLen / 64); i++)
                    {
                        byte[] data = new byte[64];
                        Array.Copy(msg.data, i * 64, data, 0, 64);
                        // Records whose first two bytes are both 0xff are skipped without being
                        // parsed.
                        if(data[0] == 0xff && data[1] == 0xff)
                        {
                            continue;
                        }
                        else
                        {
                            // Parsing happens on the receiving thread, and only the Add is queued.
                            // A record that throws is skipped, and the remaining records still
                            // load.
                            try
                            {
                                devLog getLog = new devLog(data);
                                base.Dispatcher.BeginInvoke(new Action(() =>
                                    { 
                                        devView.Logs.Add(getLog); 
                                    }
                                ));
                            }
                            catch
                            {
                                continue;
                            }
                        }
                    }
                    msg.dataLen = 0;
                }
            }
            return_msg = msg;
        }

        /// <summary>
        /// The tip dialog is awaited before the save dialog opens. FilterIndex is 1-based, so 1
        /// selects .xls and 2 selects .csv.
        /// </summary>
        private async void expordBt_Click(object sender, RoutedEventArgs e)
        {
            await this.ShowMessageAsync(owner.getLanguageString("attention"), owner.getLanguageString("export_tips"));
            Microsoft.Win32.SaveFileDialog saveFileDialog = new Microsoft.Win32.SaveFileDialog();

            saveFileDialog.Filter = "Excel Files (*.xls)|*.xls|Csv Files (*.csv)|*.csv";
            saveFileDialog.FilterIndex = 1;
            saveFileDialog.AddExtension = true;

            saveFileDialog.RestoreDirectory = false;
            if (saveFileDialog.ShowDialog() == true)
            {
                System.IO.FileStream fs = null;
                try
                {
                    // Opened with Create, so an existing file is overwritten. Each format branch
                    // closes the stream itself, and a failure closes it in the catch.
                    fs = new System.IO.FileStream(saveFileDialog.FileName, System.IO.FileMode.Create);
                    //保存excel文件
                    if (saveFileDialog.FilterIndex == 1)
                    {
                        // HSSFWorkbook writes the older binary .xls format. One row is created for
                        // the header and one for each log, giving Logs.Count + 1 rows.
                        NPOI.HSSF.UserModel.HSSFWorkbook workbook = new NPOI.HSSF.UserModel.HSSFWorkbook();
                        workbook.CreateSheet("Sheet1");
                        NPOI.HSSF.UserModel.HSSFSheet sheet = workbook.GetSheet("Sheet1") as NPOI.HSSF.UserModel.HSSFSheet;
                        for (int index = 0; index < devView.Logs.Count + 1; index++)
                        {
                            sheet.CreateRow(index);
                        }
                        NPOI.HSSF.UserModel.HSSFRow xlsRow = sheet.GetRow(0) as NPOI.HSSF.UserModel.HSSFRow;
                        // Twelve cells are created in the header row, and the grid column headers
                        // are written into them, each cast to string.
                        NPOI.HSSF.UserModel.HSSFCell[] xlsCells = new NPOI.HSSF.UserModel.HSSFCell[LogGrid.Columns.Count];
                        for (int cellIndex = 0; cellIndex < 12; cellIndex++)
                        {
                            xlsCells[cellIndex] = xlsRow.CreateCell(cellIndex) as NPOI.HSSF.UserModel.HSSFCell;
                        }
                        for (int cellIndex = 0; cellIndex < LogGrid.Columns.Count; cellIndex++)
                        {
                            xlsCells[cellIndex].SetCellValue((string)LogGrid.Columns[cellIndex].Header);
                        }

                        // Log i goes to sheet row i+1, below the header, with cells 0–11 in a
                        // fixed field order.
                        for (int viewindex = 0; viewindex < devView.Logs.Count; viewindex++)
                        {
                            xlsRow = sheet.GetRow(viewindex + 1) as NPOI.HSSF.UserModel.HSSFRow;
                            xlsCells = new NPOI.HSSF.UserModel.HSSFCell[12];
                            for (int cellIndex = 0; cellIndex < 12; cellIndex++)
                            {
                                xlsCells[cellIndex] = xlsRow.CreateCell(cellIndex) as NPOI.HSSF.UserModel.HSSFCell;
                            }
                            xlsCells[0].SetCellValue(devView.Logs[viewindex].log_devId);
                            xlsCells[1].SetCellValue(devView.Logs[viewindex].log_count);
                            xlsCells[2].SetCellValue(devView.Logs[viewindex].log_boltNumber);
                            xlsCells[3].SetCellValue(devView.Logs[viewindex].log_stamp.ToString());
                            xlsCells[4].SetCellValue(devView.Logs[viewindex].log_targetTQ);
                            xlsCells[5].SetCellValue(devView.Logs[viewindex].log_targetAG);
                            xlsCells[6].SetCellValue(devView.Logs[viewindex].log_TQ);
                            xlsCells[7].SetCellValue(devView.Logs[viewindex].log_unit);
                            xlsCells[8].SetCellValue(devView.Logs[viewindex].log_AG);
                            xlsCells[9].SetCellValue(devView.Logs[viewindex].log_mode);
                            xlsCells[10].SetCellValue(devView.Logs[viewindex].log_runTime);
                            xlsCells[11].SetCellValue(devView.Logs[viewindex].log_result);
                        }

                        workbook.Write(fs);
                        fs.Close();
                        workbook.Close();
                    }

                    // The CSV is built as one string. Every field is followed by a comma,
                    // including the last one, so each row ends in ",\r\n". It is encoded with
                    // Encoding.Default.
                    if (saveFileDialog.FilterIndex == 2)  //csv文件
                    {
                        try
                        {
                            string saveString = "";
                            for (int cellIndex = 0; cellIndex < LogGrid.Columns.Count; ++cellIndex)
                            {
                                saveString += (string)LogGrid.Columns[cellIndex].Header + ",";
                            }
                            saveString += "\r\n";
                            for (int viewindex = 0; viewindex < devView.Logs.Count; viewindex++)
                            {
                                // Device ID first, then count, as in the header and the Excel order.
                                saveString += devView.Logs[viewindex].log_devId + ",";
                                saveString += devView.Logs[viewindex].log_count + ",";
                                saveString += devView.Logs[viewindex].log_boltNumber + ",";
                                saveString += devView.Logs[viewindex].log_stamp.ToString() + ",";
                                saveString += devView.Logs[viewindex].log_targetTQ + ",";
                                saveString += devView.Logs[viewindex].log_targetAG + ",";
                                saveString += devView.Logs[viewindex].log_TQ + ",";
                                saveString += devView.Logs[viewindex].log_unit + ",";
                                saveString += devView.Logs[viewindex].log_AG + ",";
                                saveString += devView.Logs[viewindex].log_mode + ",";
                                saveString += devView.Logs[viewindex].log_runTime + ",";
                                saveString += devView.Logs[viewindex].log_result + ",\r\n";
                            }
                            byte[] bytes = System.Text.Encoding.Default.GetBytes(saveString);
                            fs.Write(bytes, 0, bytes.Length);
                            fs.Close();
                        }catch(Exception ex)
                        {
                            // The return skips the success message after a CSV failure.
                            fs.Close();
                            this.ShowMessageAsync(owner.getLanguageString("save_fail"), ex.Message);
                            return;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // fs is still null here if the FileStream constructor itself threw.
                    if (fs != null)
                        fs.Close();
                    this.ShowMessageAsync(owner.getLanguageString("save_fail"), ex.Message);
                    return;
                }
                // This point is reached only when nothing above threw.
                this.ShowMessageAsync(owner.getLanguageString("save_success"), "");
            }
        }

        /// <summary>
        /// Stops the current timer and replaces it with a new one that fires HeartBeat once after
        /// 10000 ms, since AutoReset is false. HeartBeat calls back into this method, which chains
        /// the timers into a repeating 10-second cycle.
        /// </summary>
        public void reset_socket_TimeOutEvent()
        {
            Heart_Beat_Timer.Stop();
            Heart_Beat_Timer = new System.Timers.Timer();
            Heart_Beat_Timer.Elapsed += new ElapsedEventHandler(HeartBeat);
            Heart_Beat_Timer.Interval = 10000;
            Heart_Beat_Timer.AutoReset = false;
            Heart_Beat_Timer.Enabled = true;
        }
        /// <summary>
        /// The replacement timer has no handler and stays disabled, so the heartbeat chain ends
        /// while Heart_Beat_Timer stays non-null for later Stop calls.
        /// </summary>
        public void stop_socket_TimeOutEvent()
        {
            Heart_Beat_Timer.Stop();
            Heart_Beat_Timer.Dispose();
            Heart_Beat_Timer = new System.Timers.Timer();
            Heart_Beat_Timer.Enabled = false;
        }
        /// <summary>
        /// With no SynchronizingObject, Elapsed runs on a thread-pool thread, not the UI thread.
        /// </summary>
        private void HeartBeat(object source, System.Timers.ElapsedEventArgs e)
        {
            // The poll readFram(0, 2) is sent only when pos_queue is empty, so the heartbeat never
            // adds to pending sends.
            if (tcpDev.wifi.pos_queue.Count == 0)
            {
                tcpDev.readFram(0, 2);
            }
            reset_socket_TimeOutEvent();
        }

        /// <summary>
        /// Order matters: the connection is opened, the device is registered, and only then is the
        /// heartbeat started. Any exception shows an error dialog and closes the window, which also
        /// runs clo_Closing.
        /// </summary>
        private async void MetroWindow_Loaded_1(object sender, RoutedEventArgs e)
        {
            try
            {
                tcpDev.Open(ipAddr);
                tcpDev.regdevice();
                reset_socket_TimeOutEvent();
            }
            catch
            {
                // The button text is a fixed literal rather than a getLanguageString lookup.
                MetroDialogSettings mds = new MetroDialogSettings()
                {
                    AffirmativeButtonText = "关闭窗口",
                    ColorScheme = this.MetroDialogOptions.ColorScheme
                };
                await this.ShowMessageAsync(owner.getLanguageString("connect_err"), owner.getLanguageString("please_check_power_ip"), MessageDialogStyle.Affirmative, mds);
                this.Close();
            }
        }

        private void refreashStatue_Click(object sender, RoutedEventArgs e)
        {
            // Asks the device for its status over the shared connection.
            tcpDev.readStatue();
        }

        private void clo_Closing(object sender, CancelEventArgs e)
        {
            // The timer is stopped first so no heartbeat poll fires while the device deregisters
            // and the connection closes.
            stop_socket_TimeOutEvent();
            tcpDev.deregdevice();
            tcpDev.Close();
        }

        /// <summary>
        /// Starts as an empty devLog so the bound fields have a context before the first result
        /// arrives. It is replaced on each single result.
        /// </summary>
        devLog SingleLog = new devLog();
        devRAM devView = new devRAM();
        /// <summary>
        /// Starts as an idle timer so the first Stop in reset_socket_TimeOutEvent has an object to
        /// act on.
        /// </summary>
        System.Timers.Timer Heart_Beat_Timer = new System.Timers.Timer();
    }
}
