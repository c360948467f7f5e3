/*
 * Main window that applies the saved UI language, checks a stored DES-encrypted expiry date once
 * the window has loaded, and finds devices either over USB HID or by UDP broadcast on the local
 * network, then opens a control window for the chosen device. A language change is saved to
 * settings and takes effect by restarting the application, because the resource dictionary is
 * chosen only in the constructor. The Wi-Fi search runs on a background thread that broadcasts to
 * port 48899 and parses each comma-separated reply. Each new device is added to pathList through
 * the dispatcher. Closing the window shuts the socket, aborts the thread, closes the other titled
 * windows and exits the process.
 */
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using OBSAREN.CCCD.ViewModel;
using taldeZo._0.Properties;
using System.Collections.ObjectModel;
using OBSAREN.CCCD.Model;
using System.Net;
using System.Text.RegularExpressions;
using OBSAREN.Encrype;
using System.Net.Sockets;
using System.Threading;
using System.Text;

namespace taldeZo._0
{
    /// <summary>
    /// Logica di interazione per MainWindow.xaml
    /// </summary>
    public partial class MainWindow : MetroWindow
    {
        /// <summary>
        /// Background loop started by wifiSearchButton_Click; it is aborted before each new search
        /// and again when the window closes.
        /// </summary>
        Thread searchThread;
        private byte[] BroadcastData;
        /// <summary>
        /// The socket and target endpoint are static, shared with the search thread, and replaced
        /// on every search.
        /// </summary>
        static Socket searchSock;
        static IPEndPoint iep1;
        public devContorl wireDev = new devContorl(devContorl.MODE_USB_HID);
        public devContorl tcpDev = new devContorl(devContorl.MODE_WIFI_TCP);
        private string requestedCulture = "";
        /// <summary>
        /// Devices found by the Wi-Fi broadcast, bound to wifiDevCombo; holds at most one entry per
        /// MAC value.
        /// </summary>
        public ObservableCollection<wifiDevClass> pathList = new ObservableCollection<wifiDevClass>();

        public MainWindow()
        {
            string lang = Settings.Default.appLanguage;
            var appDictionaries = new List<ResourceDictionary>();
            foreach (ResourceDictionary dictionary
                         in Application.Current.Resources.MergedDictionaries)
            {
                appDictionaries.Add(dictionary);
            }
            // For example "en-US" gives "Langs\StringResource.en-US.xaml"; getLanguageString also
            // loads this path as a file.
            this.requestedCulture = "Langs\\StringResource." + lang + ".xaml";
            var resourceDictionary =
                appDictionaries.FirstOrDefault(
                    d => d.Source.OriginalString.Equals(this.requestedCulture));
            // Removing and re-adding moves the dictionary to the end of MergedDictionaries, so its
            // keys take precedence over the same keys in earlier dictionaries; with no match,
            // resources stay as loaded.
            if (resourceDictionary != null)
            {
                Application.Current.Resources.MergedDictionaries.Remove(resourceDictionary);
                Application.Current.Resources.MergedDictionaries.Add(resourceDictionary);
            }
            InitializeComponent();
            // Any saved value other than "zh-CN" checks the English option.
            if (lang == "zh-CN")
                this.zhLang.IsChecked = true;
            else
                this.enLang.IsChecked = true;
            usbDevCombo.ItemsSource = this.wireDev.hid.pathList;
            wifiDevCombo.ItemsSource = this.pathList;
        }

        // The licence dialogs need a loaded window.
        private void MetroWindow_Loaded(object sender, RoutedEventArgs e)
        {
            checkRegiste();
        }


        /// <summary>
        /// The stored key is hex DES ciphertext of a date. If that date has passed, a new key is
        /// requested and saved only if it decrypts to a future date; otherwise the window closes. A
        /// stored key that fails to decrypt or parse throws on the first line, outside the try.
        /// </summary>
        private async void checkRegiste()
        {
            DES des = new DES();
            var dateTime = DateTime.Parse(des.DecryptString(Settings.Default.registeKey));
            if (DateTime.Now > dateTime)
            {
                // A cancelled dialog yields null, which makes DecryptString throw; the catch then
                // shows a message and closes the window.
                var key = await DialogManager.ShowInputAsync(this, getLanguageString("please_enter_lic"), "");

                try
                {
                    DES des1 = new DES();
                    var needSave = des1.DecryptString(key);
                    DateTime licTime = DateTime.Parse(needSave);
                    if (licTime > DateTime.Now)
                    {
                        Settings.Default.registeKey = key;
                        Settings.Default.Save();
                    }
                    else
                    {
                        await DialogManager.ShowMessageAsync(this, getLanguageString("lic_timeout"), "");
                        this.Close();
                    }
                    await DialogManager.ShowMessageAsync(this, getLanguageString("success"), "To:" + licTime.ToString());

                }
                catch
                {
                    await DialogManager.ShowMessageAsync(this, getLanguageString("useless"), "");
                    this.Close();
                }
            }

        }


        /// <summary>
        /// Reloads the XAML file from disk on each call and scans the root's child elements for an
        /// x:Key attribute equal to key, returning that element's text, or null if none matches.
        /// </summary>
        public string getLanguageString(string key)
        {
            System.Xml.XmlDocument xmlDoc = new System.Xml.XmlDocument();
            xmlDoc.Load(this.requestedCulture);
            System.Xml.XmlNamespaceManager nsmgr = new System.Xml.XmlNamespaceManager(xmlDoc.NameTable);
            nsmgr.AddNamespace("x", "http://schemas.micorsoft.com/winfx/2006/xaml");
            nsmgr.AddNamespace("sys", "clr-namespace:System;assembly=mscorlib");
            foreach (System.Xml.XmlNode node in xmlDoc.DocumentElement.ChildNodes)
            {
                if (node.Attributes["x:Key"].Value == key)
                    return node.InnerText;
            }
            return null;
        }
        private bool IsRightIP(string strLocalIP)
        {
            bool flag = true;
            // The dots are unescaped, so any character matches there; "1a2b3c4" passes the regex
            // but splits into one part and is rejected by the length check.
            Regex regex = new Regex(@"^[0-9]{1,3}.[0-9]{1,3}.[0-9]{1,3}.[0-9]{1,3}$");
            if (regex.IsMatch(strLocalIP))
            {
                string[] s = strLocalIP.Split('.');
                if (s.Length == 4)
                {
                    for (int x = 0; x < s.Length; x++)
                    {
                        if (Convert.ToInt32(s[x]) > 255)
                        {
                            flag = false;
                        }
                    }
                }
                else
                {
                    flag = false;
                }
            }
            else
            {
                flag = false;
            }
            return flag;
        }

        private void changeLang(object sender, RoutedEventArgs e)
        {
            if (this.enLang.IsChecked.Value)
            {
                Settings.Default.appLanguage = "en-US";
                Settings.Default.Save();
            }
            else if (this.zhLang.IsChecked.Value)
            {
                Settings.Default.appLanguage = "zh-CN";
                Settings.Default.Save();
            }
            // Restart launches a new instance, which reads the saved language in its constructor;
            // Shutdown ends this one.
            System.Windows.Forms.Application.Restart();
            Application.Current.Shutdown();
        }

        private void usbSearchButton_Click(object sender, RoutedEventArgs e)
        {
            // Search fills hid.pathList, the combo's item source since the constructor, so the
            // combo updates; the first device is then selected.
            this.wireDev.hid.Search();
            if (usbDevCombo.Items.Count> 0)
            {
                usbDevCombo.SelectedIndex = 0;
            }
        }

        private void wireConnectBt_Click(object sender, RoutedEventArgs e)
        {
            if (usbDevCombo.Items.Count <= 0)
            {
                return;
            }
            Window control = new wireDeviceCrontorl((string)this.usbDevCombo.SelectedValue, this);
            control.Title = "USB -  " + this.usbDevCombo.Text;
            control.Show();
        }

        /// <summary>
        /// Text typed into the combo is tried first as an address; failing that, the selected
        /// item's value is used, and a warning is shown if that is not a valid address either.
        /// </summary>
        private async void wirelessConnectBt_Click(object sender, RoutedEventArgs e)
        {

            
            if (IsRightIP(this.wifiDevCombo.Text))
            {
                Window control = new wirelessDeviceCrontorl(this.wifiDevCombo.Text, this);
                control.Title = "WIFI -  " + this.wifiDevCombo.SelectedValue;
                control.Show();
            }
            else
            {
                if (this.wifiDevCombo.SelectedIndex >= 0)
                {
                    if (IsRightIP((string)this.wifiDevCombo.SelectedValue))
                    {
                        Window control = new wirelessDeviceCrontorl((string)this.wifiDevCombo.SelectedValue, this);
                        control.Title = "WIFI -  " + this.wifiDevCombo.SelectedValue;
                        control.Show();
                    }
                    else
                    {
                        await DialogManager.ShowMessageAsync(this, getLanguageString("warring"), getLanguageString("warring"));
                    }
                }
            }
        }

        private async void aoutSoftware_Click(object sender, RoutedEventArgs e)
        {
            await DialogManager.ShowMessageAsync(this, "About", getLanguageString("About"));
        }

        /// <summary>
        /// Same validation as at startup, but on demand: cancelling returns with nothing changed,
        /// and an unreadable key only shows a message without closing.
        /// </summary>
        private async void updataLic_Click(object sender, RoutedEventArgs e)
        {
            var key = await DialogManager.ShowInputAsync(this, getLanguageString("please_enter_lic"), "");

            if (key == null)
            {
                return;
            }
            try
            {
                DES des1 = new DES();
                var needSave = des1.DecryptString(key);
                DateTime licTime = DateTime.Parse(needSave);
                if (licTime > DateTime.Now)
                {
                    Settings.Default.registeKey = key;
                    Settings.Default.Save();
                }
                else
                {
                    await DialogManager.ShowMessageAsync(this, getLanguageString("lic_timeout"), "");
                    this.Close();
                }
                await DialogManager.ShowMessageAsync(this, "To:", licTime.ToString());

            }
            catch
            {
                await DialogManager.ShowMessageAsync(this, getLanguageString("lic_useless"), "");
            }
        }

        private void wifiSearchButton_Click(object sender, RoutedEventArgs e)
        {
            this.pathList.Clear();
            // The previous search's socket is closed before a new one is made.
            if (searchSock != null)
                searchSock.Close();
            searchSock = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            iep1 = new IPEndPoint(IPAddress.Broadcast, 48899);
            BroadcastData = Encoding.ASCII.GetBytes("www.device-search.example");
            //设置套接字支持广播方式
            searchSock.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, 1);
            try
            {
                // searchThread is null before the first search; that exception, like any other
                // from Abort, is swallowed.
                searchThread.Abort();
            }
            catch
            {

            }
            searchThread = new Thread(BroadcastMessage);
            searchThread.Start();
        }

        /// <summary>
        /// Each pass sends one request, blocks until one reply arrives, parses it and sleeps 300
        /// ms. Any exception is swallowed and the loop continues until the thread is aborted.
        /// </summary>
        private void BroadcastMessage()
        {
            while (true)
            {
                try
                {
                    byte[] data = new byte[1024];
                    searchSock.SendTo(BroadcastData, iep1);
                    int n = searchSock.Receive(data);

                    string dstr = Encoding.ASCII.GetString(data, 0, n);
                    var resultDev = new wifiDevClass()
                    {
                        Addr = dstr.Split(',')[0],
                        Mac = dstr.Split(',')[1],
                        Name = dstr.Split(',')[2] + "(" + dstr.Split(',')[0] + ")"
                    };
                    // pathList is only read and changed on the UI thread.
                    this.Dispatcher.BeginInvoke(new System.Action(() =>
                    {
                        // Deduplication is by MAC only, so a device replying again with the same
                        // MAC is not added twice.
                        if (this.pathList.Where(x => x.Mac == resultDev.Mac).ToList().Count == 0)
                        {
                            this.pathList.Add(resultDev);
                            // After every addition the selection moves back to the first entry.
                            this.wifiDevCombo.SelectedIndex = 0;
                        }
                    }));
                    Thread.Sleep(300);
                }
                catch
                {
                }
            }
        }

        private void MetroWindow_Closing_1(object sender, System.ComponentModel.CancelEventArgs e)
        {
            try
            {
                // Shutdown unblocks a pending Receive before the thread is aborted; a null socket
                // or thread throws into the empty catch.
                searchSock.Shutdown(SocketShutdown.Both);
                searchThread.Abort();
            }
            catch { }

            foreach (Window child in Application.Current.Windows)
            {
                // Windows with an empty title or with this window's title are skipped; all others
                // are closed before the process exits with code 0.
                if (child.Title == "" || child.Title == this.Title)
                    continue;
                child.Close();
            }
            System.Environment.Exit(0);
        }
    }
}
