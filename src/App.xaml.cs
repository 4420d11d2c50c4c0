using System.Windows;

namespace VPN_App
{
    public partial class App : Application
    {
    }
}
