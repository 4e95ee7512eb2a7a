using Avalonia;
using Avalonia.Input;

namespace DorvoNex.Vpos.App.Services;

/// <summary>입력기(한글) 모드 — Hangul 이 false 면 그 컨트롤의 입력기를 끈다.</summary>
public sealed class ImeMode
{
    public static readonly AttachedProperty<bool> HangulProperty =
        AvaloniaProperty.RegisterAttached<ImeMode, InputElement, bool>("Hangul", true);

    static ImeMode()
    {
        HangulProperty.Changed.AddClassHandler<InputElement>((e, a) =>
            InputMethod.SetIsInputMethodEnabled(e, a.GetNewValue<bool>()));
    }

    public static bool GetHangul(InputElement e) => e.GetValue(HangulProperty);

    public static void SetHangul(InputElement e, bool value) => e.SetValue(HangulProperty, value);
}
