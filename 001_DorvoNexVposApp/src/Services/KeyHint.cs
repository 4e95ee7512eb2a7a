using Avalonia;
using Avalonia.Controls;

namespace DorvoNex.Vpos.App.Services;

/// <summary>버튼의 단축키 안내. FocusScoped 면 그 키는 포커스가 있는 화면 안에서만 듣는다.</summary>
public sealed class KeyHint
{
    public static readonly AttachedProperty<string?> TextProperty =
        AvaloniaProperty.RegisterAttached<KeyHint, Control, string?>("Text");

    public static readonly AttachedProperty<bool> FocusScopedProperty =
        AvaloniaProperty.RegisterAttached<KeyHint, Control, bool>("FocusScoped");

    static KeyHint()
    {
        // 툴팁이 없는 컨트롤은 단축키를 툴팁으로 보여 준다.
        TextProperty.Changed.AddClassHandler<Control>((c, a) =>
        {
            if (ToolTip.GetTip(c) is null && a.GetNewValue<string?>() is { Length: > 0 } key)
                ToolTip.SetTip(c, key);
        });
    }

    public static string? GetText(Control c) => c.GetValue(TextProperty);

    public static void SetText(Control c, string? value) => c.SetValue(TextProperty, value);

    public static bool GetFocusScoped(Control c) => c.GetValue(FocusScopedProperty);

    public static void SetFocusScoped(Control c, bool value) => c.SetValue(FocusScopedProperty, value);
}
