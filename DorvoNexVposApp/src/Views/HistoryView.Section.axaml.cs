/*
 * Builds, in code, the visual tree for one history section: a header showing the section's Title
 * and Subtitle, then a vertical list of rows. None of the bindings names a source, so each
 * resolves against the inherited DataContext, which must expose Title, Subtitle and Items.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Media;
using DorvoNex.Vpos.App.ViewModels;

namespace DorvoNex.Vpos.App.Views;

/// <summary>
/// Read-only history UI, one block per section.
/// </summary>
public partial class HistoryView : UserControl
{
    private Control BuildHistorySection()
    {
        // The item template ignores its arguments, so each row built by BuildHistoryRow gets its
        // data only through bindings on the HistoryRow that the ItemsControl sets as its
        // DataContext.
        return new StackPanel
        {
            Spacing = 8,
            Margin = new Thickness(0, 0, 0, 14),
            Children =
            {
                new Border
                {
                    // Tag repeats the Title binding on the header border itself.
                    Classes = { "section-head" },
                    [!Control.TagProperty] = new Binding("Title"),
                    Child = new Grid
                    {
                        ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                        Children =
                        {
                            new TextBlock { FontWeight = FontWeight.Bold, FontSize = 14, [!TextBlock.TextProperty] = new Binding("Title") },
                            new TextBlock { [Grid.ColumnProperty] = 1, Classes = { "note" }, [!TextBlock.TextProperty] = new Binding("Subtitle") },
                        },
                    },
                },

                new ItemsControl
                {
                    [!ItemsControl.ItemsSourceProperty] = new Binding("Items"),
                    ItemsPanel = new FuncTemplate<Panel?>(() => new StackPanel { Spacing = 8, Margin = new Thickness(3) }),
                    ItemTemplate = new FuncDataTemplate<HistoryRow>((_, _) => BuildHistoryRow()),
                },
            },
        };
    }
}
