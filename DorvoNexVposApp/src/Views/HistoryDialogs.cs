/*
 * Builds two modal windows in code: a memo editor whose fields bind by name to a MemoViewModel,
 * and a yes/no prompt. ConfirmWindow builds its window, sets the content, then hands it to
 * ShowAtScaleAsync. That method wraps the content already on the window in a scaling container,
 * widens the window by the same factor and shows it over the owner. Both windows report their
 * outcome as a bool through Close(true) or Close(false).
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;
using DorvoNex.Vpos.App.Services;
using DorvoNex.Vpos.App.ViewModels;

namespace DorvoNex.Vpos.App.Views;

/// <summary>
/// The payment memo window: name, phone and comment, with warnings on their byte width. Saving closes it with true.
/// </summary>
public sealed class MemoWindow : Window
{
    public MemoWindow(MemoViewModel memo)
    {
        Title = "결제 메모";
        Width = 420;
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        DataContext = memo;
        var panel = new StackPanel { Margin = new Thickness(20), Spacing = 6 };
        // Field order matters: the Opened handler focuses the first TextBox found under the
        // window, so whichever field is added first gets initial focus.
        panel.Children.Add(Field("이름", "Name", "NameWarning", true));
        // Phone passes no warning path, so no warning line is built for it, and false for the
        // Hangul flag.
        panel.Children.Add(Field("전화번호", "Phone", null, false));
        panel.Children.Add(Field("비고", "Comment", "CommentWarning", true));
        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        // IsDefault lets Enter click Save, and IsCancel lets Escape click Cancel. The bool given
        // to Close becomes the result of ShowDialog<bool>.
        var save = new Button { Content = "저장", Classes = { "primary" }, IsDefault = true };
        save.Click += (_, _) => Close(true);
        var cancel = new Button { Content = "취소", IsCancel = true };
        cancel.Click += (_, _) => Close(false);
        buttons.Children.Add(save);
        buttons.Children.Add(cancel);
        panel.Children.Add(buttons);
        Content = panel;
        // The name box takes the keyboard when the window opens.
        Opened += (_, _) => this.FindDescendantOfType<TextBox>()?.Focus();
    }

    /// <summary>
    /// Builds a label, a text box bound to path on the inherited DataContext, and, when warning is
    /// not null, a wrapping TextBlock bound to that warning property. The "Comment" path is matched
    /// by its string, so only the comment box accepts Return and is at least 70 high; the others
    /// get MinHeight 0.
    /// </summary>
    private static Control Field(string label, string path, string? warning, bool hangul)
    {
        var field = new StackPanel { Spacing = 3 };
        field.Children.Add(new TextBlock { Text = label, Classes = { "label" } });
        var box = new TextBox { AcceptsReturn = path == "Comment", MinHeight = path == "Comment" ? 70 : 0 };
        box.Bind(TextBox.TextProperty, new Binding(path));
        ImeMode.SetHangul(box, hangul);
        field.Children.Add(box);
        if (warning is not null)
        {
            var text = new TextBlock { Classes = { "bad" }, TextWrapping = Avalonia.Media.TextWrapping.Wrap };
            text.Bind(TextBlock.TextProperty, new Binding(warning));
            field.Children.Add(text);
        }
        return field;
    }
}

/// <summary>A yes or no confirm window.</summary>
public static class ConfirmWindow
{
    /// <summary>
    /// Unlike the memo window, the proceed button is not IsDefault, so Enter does not confirm; only
    /// a click on it returns true, while Escape or the other button returns false.
    /// </summary>
    public static Task<bool> AskAsync(Window owner, string text, double scale)
    {
        var window = new Window
        {
            Title = "확인",
            Width = 400,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
        };
        var yes = new Button { Content = "진행", Classes = { "danger" } };
        yes.Click += (_, _) => window.Close(true);
        var no = new Button { Content = "아니오", IsCancel = true };
        no.Click += (_, _) => window.Close(false);
        window.Content = new StackPanel
        {
            Margin = new Thickness(20),
            Spacing = 14,
            Children =
            {
                new TextBlock { Text = text, TextWrapping = Avalonia.Media.TextWrapping.Wrap },
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Children = { yes, no },
                },
            },
        };
        return window.ShowAtScaleAsync(owner, scale);
    }
}

/// <summary>The memo and confirm windows open at the saved UI scale, as the main window scales its content.</summary>
public static class DialogScale
{
    /// <summary>
    /// Content must already be a non-null Control, because the cast fails otherwise. It is detached
    /// before being re-parented, since a control can sit under only one parent. The width is
    /// multiplied while the height is left to SizeToContent. For example, the 400-wide confirm
    /// window at scale 1.25 opens 500 wide. Calling this twice on one window would wrap and widen
    /// it twice.
    /// </summary>
    public static Task<bool> ShowAtScaleAsync(this Window dialog, Window owner, double scale)
    {
        var content = (Control)dialog.Content!;
        dialog.Content = null;
        dialog.Width *= scale;
        // LayoutTransformControl scales during layout, not only at render, so the window measures
        // the scaled size of its child.
        dialog.Content = new LayoutTransformControl
        {
            LayoutTransform = new ScaleTransform(scale, scale),
            Child = content,
        };
        return dialog.ShowDialog<bool>(owner);
    }
}
