using Avalonia;
using Avalonia.Controls;

namespace DorvoNex.Vpos.App.Views;

public partial class BillingView : UserControl
{
    public BillingView()
    {
        // Loads the XAML layout; named controls are null until this runs.
        InitializeComponent();
    }

    /// <summary>
    /// Each call returns a new panel, so the same control is never parented twice.
    /// </summary>
    private static StackPanel BuildItemPanel()
    {
        return new StackPanel
        {
            Spacing = 8,
            Margin = new Thickness(3)
        };
    }
}
