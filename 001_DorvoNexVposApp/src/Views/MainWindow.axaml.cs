using Avalonia.Controls;

namespace DorvoNex.Vpos.App.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
    }
}
