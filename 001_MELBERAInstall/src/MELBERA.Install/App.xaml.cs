using System.Windows;

namespace Melbera.Windows.Installer
{
    public partial class App : Application
    {
    }
}
