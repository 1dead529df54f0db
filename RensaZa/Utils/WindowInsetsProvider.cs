namespace RensaZa.Utils;

/// <summary>
/// The space the system bars take from the window. The platform writes Insets; pages bind their
/// padding to it.
/// </summary>
public class WindowInsetsProvider : BindableObject
{
    public static readonly BindableProperty InsetsProperty = BindableProperty.Create(nameof(Insets), typeof(Thickness), typeof(WindowInsetsProvider), default(Thickness));

    public static WindowInsetsProvider Inst { get; } = new();

    public Thickness Insets
    {
        get => (Thickness)GetValue(InsetsProperty);
        set => SetValue(InsetsProperty, value);
    }
}
