/*
 * Supplies a two-way busy flag and static converters that turn bound layout numbers into margins,
 * spacing and a fallback cover.
 */
using RensaZa.Model;
using RensaZa.Utils;
using RensaZa.Utils.Tracking;
using Microsoft.Maui.Controls.Shapes;

namespace RensaZa.Pages;

public partial class StartPage : PageBase
{
    private StartPage Page;
    private BoxView ButtonSpacer;

    public static readonly BindableProperty IsPageBusyProperty =
        BindableProperty.Create(nameof(IsPageBusy), typeof(bool), typeof(StartPage),
            false, BindingMode.TwoWay);


    /// <summary>
    /// Width is clamped to 0–600, then (width−240)/5, floored at zero: 400 gives 32, 200 gives 0.
    /// </summary>
    public static readonly Func<double, double> GetButtonGridMargin = d =>
        Math.Max(0, (Tools.Clamp(d, 0, 600)-240)/5);

    /// <summary>
    /// First value sets both side margins; the second sets the bottom, or 0 when not a double.
    /// </summary>
    public static readonly Func<object[], Thickness> GetButtonsLayoutMargin = o =>
        new((double)o[0], 0, (double)o[0], o[1] as double? ?? 0);

    public static readonly Func<ImageSource?, ImageSource?> GetFallbackCover = o =>
        o ?? "default_cover_default.png";

    public static readonly Func<double, Thickness> GetTopMargin = d => new(0, d, 0, 0);

    public static readonly Func<double, double> GetActionRowSpacing = o => o + (ActionButtonSize + o)/2;

}
