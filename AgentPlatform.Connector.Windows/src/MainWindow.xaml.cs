using System.Windows;

namespace AgentPlatform.Connector.Windows;

public partial class MainWindow : Window
{
    public MainWindow() => InitializeComponent();
}
