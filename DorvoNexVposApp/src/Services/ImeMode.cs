/*
 * Adds an attached Hangul flag to input controls that switches the platform input method on or
 * off. The flag defaults to true, and only a change of its value reaches the input method, so a
 * control that never sets it keeps its input method as it is.
 */
using Avalonia;
using Avalonia.Input;

namespace DorvoNex.Vpos.App.Services;

/// <summary>Input method (Hangul) mode: a false Hangul turns the control's input method off.</summary>
public sealed class ImeMode
{
    public static readonly AttachedProperty<bool> HangulProperty =
        AvaloniaProperty.RegisterAttached<ImeMode, InputElement, bool>("Hangul", true);

    static ImeMode()
    {
        HangulProperty.Changed.AddClassHandler<InputElement>((element, change) =>
            InputMethod.SetIsInputMethodEnabled(element, change.GetNewValue<bool>()));
    }

    public static bool GetHangul(InputElement element) => element.GetValue(HangulProperty);

    public static void SetHangul(InputElement element, bool value) => element.SetValue(HangulProperty, value);
}
