using System.Windows;

namespace VPN;

public partial class App : Application
{
}
