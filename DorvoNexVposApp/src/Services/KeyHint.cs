using Avalonia;
using Avalonia.Controls;

namespace DorvoNex.Vpos.App.Services;

/// <summary>A button's shortcut hint. With FocusScoped, the key is heard only inside the focused screen.</summary>
public sealed class KeyHint
{
    public static readonly AttachedProperty<string?> TextProperty =
        AvaloniaProperty.RegisterAttached<KeyHint, Control, string?>("Text");

    public static readonly AttachedProperty<bool> FocusScopedProperty =
        AvaloniaProperty.RegisterAttached<KeyHint, Control, bool>("FocusScoped");

    static KeyHint()
    {
        // A control without a tooltip shows its shortcut as the tooltip.
        TextProperty.Changed.AddClassHandler<Control>((control, change) =>
        {
            if (ToolTip.GetTip(control) is null && change.GetNewValue<string?>() is { Length: > 0 } key)
                ToolTip.SetTip(control, key);
        });
    }

    public static string? GetText(Control control) => control.GetValue(TextProperty);

    public static void SetText(Control control, string? value) => control.SetValue(TextProperty, value);

    public static bool GetFocusScoped(Control control) => control.GetValue(FocusScopedProperty);

    public static void SetFocusScoped(Control control, bool value) => control.SetValue(FocusScopedProperty, value);
}
