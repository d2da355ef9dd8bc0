using System.Windows.Controls;

namespace GameScan.App.Views;

/// <summary>The library and the scan's progress.</summary>
public partial class LibraryView : UserControl
{
    /// <summary>Creates the view.</summary>
    public LibraryView() => InitializeComponent();
}
