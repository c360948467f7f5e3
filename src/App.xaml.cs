using System.Windows;

namespace taldeZo._0
{
    /// <summary>
    /// The application class. It adds nothing beyond what Application itself provides.
    /// </summary>
    public partial class App : Application
    {
    }
}
