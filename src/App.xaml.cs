using System.Windows;

namespace XboardVpn;

public partial class App : Application
{
}
