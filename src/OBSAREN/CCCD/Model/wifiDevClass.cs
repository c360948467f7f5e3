namespace OBSAREN.CCCD.Model
{
    /// <summary>
    /// A tool that answered the Wi-Fi search: its address, its MAC and the name shown in the list.
    /// </summary>
    public class wifiDevClass
    {
        public string Addr { get; set; }
        public string Mac { get; set; }
        public string Name { get; set; }
    }
}
