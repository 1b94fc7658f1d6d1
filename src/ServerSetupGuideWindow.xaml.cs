using System.Windows;

namespace ZenraNor.ServerInstaller;

public partial class ServerSetupGuideWindow : Window
{
    /// <summary>
    /// Builds the window from its XAML; the layout holds only the close button.
    /// </summary>
    public ServerSetupGuideWindow()
    {
        InitializeComponent();
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
