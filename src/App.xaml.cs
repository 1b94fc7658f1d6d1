using System.Windows;

namespace ZenraNor.ServerInstaller;

public partial class App : Application
{
}
