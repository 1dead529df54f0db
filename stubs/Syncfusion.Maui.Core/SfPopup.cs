// Stand-in for Syncfusion.Maui.Popup (licensed, not served): a modal message with one or two buttons.
using System.Windows.Input;

namespace Syncfusion.Maui.Popup;

public enum PopupOverlayMode { Transparent, Blur }
public enum PopupAnimationMode { None, Zoom, Fade }
public enum PopupAutoSizeMode { None, Height, Width, Both }
public enum PopupButtonAppearanceMode { OneButton, TwoButton }

public class PopupStyle
{
    public double HeaderFontSize { get; set; }
}

/// <summary>
/// Setting IsOpen only stores the value, so nothing is shown over the page as Syncfusion's popup
/// does.
/// </summary>
public class SfPopup : ContentView
{
    public static readonly BindableProperty IsOpenProperty = BindableProperty.Create(nameof(IsOpen), typeof(bool), typeof(SfPopup), false);

    public string HeaderTitle { get; set; } = "";
    public string Message { get; set; } = "";
    public string AcceptButtonText { get; set; } = "";
    public string DeclineButtonText { get; set; } = "";
    public PopupOverlayMode OverlayMode { get; set; }
    public PopupAnimationMode AnimationMode { get; set; }
    public double AnimationDuration { get; set; }
    public PopupStyle PopupStyle { get; set; } = new();
    public double HeaderHeight { get; set; }
    public PopupAutoSizeMode AutoSizeMode { get; set; }
    public PopupButtonAppearanceMode AppearanceMode { get; set; }
    public bool ShowFooter { get; set; }
    public bool ShowHeader { get; set; }
    public bool IsOpen { get => (bool)GetValue(IsOpenProperty); set => SetValue(IsOpenProperty, value); }
    public ICommand? AcceptCommand { get; set; }
    public ICommand? DeclineCommand { get; set; }

    /// <summary>The buttons the popup shows, in order.</summary>
    public IEnumerable<string> Buttons => AppearanceMode == PopupButtonAppearanceMode.TwoButton
        ? [AcceptButtonText, DeclineButtonText] : [AcceptButtonText];

    /// <summary>Presses the button with this text; false when the popup shows no such button.</summary>
    public bool Press(string button)
    {
        if (!IsOpen) return false;
        var command = button == AcceptButtonText ? AcceptCommand
            : AppearanceMode == PopupButtonAppearanceMode.TwoButton && button == DeclineButtonText ? DeclineCommand : null;
        // Pressing leaves IsOpen true and ignores CanExecute, whereas a footer button of
        // Syncfusion's popup closes it.
        command?.Execute(null);
        return command != null;
    }
}
