using System.Windows;

namespace GameScan.App;

/// <summary>The main window.</summary>
public partial class MainWindow : Window
{
    /// <summary>Creates the window.</summary>
    public MainWindow() => InitializeComponent();
}
