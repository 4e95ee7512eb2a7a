using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.VisualTree;
using DorvoNex.Vpos.App.ViewModels;
using System.Diagnostics;

namespace DorvoNex.Vpos.App.Views;

/// <summary>
/// A press on a line of the day list on the left (.idx) brings that day's payments into view.
/// </summary>
public partial class HistoryView : UserControl
{
    public HistoryView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Builds one line of the day index; the returned Border carries the "idx" class, and
    /// OnIndexPressed relies on that class to recognise it.
    /// </summary>
    private Control BuildIndexRow()
    {
        var idx = new Border();
        idx.Classes.Add("idx");
        idx.BindClass("active", new Binding("IsActive"), null);
        idx.AddHandler(PointerPressedEvent, OnIndexPressed, RoutingStrategies.Direct | RoutingStrategies.Bubble);

        // Star column holds title and note; the three 38-wide columns hold the ok, fail and total
        // counts.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,38,38,38") };
        idx.Child = grid;

        var info = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            VerticalAlignment = VerticalAlignment.Center,
        };
        grid.Children.Add(info);

        info.Children.Add(new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("Title"),
            FontSize = 13,
            FontWeight = FontWeight.SemiBold,
        });

        var note = new TextBlock { [!TextBlock.TextProperty] = new Binding("Note") };
        note.Classes.Add("note");
        note.FontSize = 12;
        // Note and error share the Note text; IsFailed picks which one shows, so exactly one is
        // visible.
        note[!Visual.IsVisibleProperty] = new Binding("!IsFailed");
        info.Children.Add(note);

        var error = new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("Note"),
            FontSize = 12,
        };
        // If DangerBrush is missing, the error text keeps the default foreground.
        if (this.TryFindResource("DangerBrush", out var danger)) error.Foreground = danger as IBrush;
        error[!Visual.IsVisibleProperty] = new Binding("IsFailed");
        info.Children.Add(error);

        var ok = new TextBlock();
        Grid.SetColumn(ok, 1);
        ok[!TextBlock.TextProperty] = new Binding("OkCount");
        ok.Classes.Add("v");
        ok.Classes.Add("ok");
        ok.BindClass("dim", new Binding("!HasOk"), null);
        ok.TextAlignment = TextAlignment.Right;
        grid.Children.Add(ok);

        var fail = new TextBlock();
        Grid.SetColumn(fail, 2);
        fail[!TextBlock.TextProperty] = new Binding("FailCount");
        fail.Classes.Add("v");
        fail.Classes.Add("danger");
        fail.BindClass("dim", new Binding("!HasFail"), null);
        fail.TextAlignment = TextAlignment.Right;
        grid.Children.Add(fail);

        var total = new TextBlock();
        Grid.SetColumn(total, 3);
        total[!TextBlock.TextProperty] = new Binding("TotalCount");
        total.Classes.Add("v");
        total.TextAlignment = TextAlignment.Right;
        grid.Children.Add(total);

        return idx;
    }

    private Panel BuildRowsPanel()
    {
        return new StackPanel { Spacing = 0 };
    }

    private void OnIndexPressed(object? sender, PointerPressedEventArgs e)
    {
        // Source may be a TextBlock inside the row, so the nearest Border ancestor is searched;
        // the pressed element itself is used when it is the Border.
        if (e.Source is not Control src) return;
        // .idx 서브트리만
        var idx = src.FindAncestorOfType<Border>() is Border b && b.Classes.Contains("idx")
                    ? b
                    : src as Border;
        // Presses that land outside an "idx" Border are ignored and left unhandled.
        if (idx == null || !idx.Classes.Contains("idx")) return;
        // A row that is not a day does nothing and leaves the event unhandled.
        if (idx.DataContext is not HistorySection section) return;
        ShowSection(section);
        // Marked handled only after the move, so other presses keep bubbling.
        e.Handled = true;
    }
}
