using System.Windows;

namespace OFLauncher.App;

/// <summary>
/// Starts the wizard: App.xaml names MainWindow.xaml as the start window, so nothing runs here.
/// </summary>
public partial class App : Application
{
}
