/*
 * Splash window whose layout comes entirely from its paired XAML markup.
 */
using Avalonia.Controls;

namespace DorvoNex.Vpos.App.Views;

public partial class SplashWindow : Window
{
    public SplashWindow()
    {
        // Builds the markup-defined controls; without it the window stays empty.
        InitializeComponent();
    }
}
