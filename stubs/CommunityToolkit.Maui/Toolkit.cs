// Stand-in for CommunityToolkit.Maui (not served): popups, toasts and icon tinting.
[assembly: XmlnsDefinition("http://schemas.microsoft.com/dotnet/2022/maui/toolkit", "CommunityToolkit.Maui.Views")]
[assembly: XmlnsDefinition("http://schemas.microsoft.com/dotnet/2022/maui/toolkit", "CommunityToolkit.Maui.Behaviors")]

namespace CommunityToolkit.Maui.Core
{
    public enum ToastDuration { Short, Long }

    public interface IToast
    {
        Task Show(CancellationToken token = default);
    }
}

namespace CommunityToolkit.Maui.Alerts
{
    using CommunityToolkit.Maui.Core;

    public class Toast : IToast
    {
        private readonly string _text;
        private readonly ToastDuration _duration;

        private Toast(string text, ToastDuration duration)
        {
            _text = text;
            _duration = duration;
        }

        /// <summary>
        /// textSize is ignored here, while the toolkit's Toast uses it as the size of the message
        /// text.
        /// </summary>
        public static IToast Make(string message, ToastDuration duration = ToastDuration.Short, double textSize = 14) => new Toast(message, duration);

        public Task Show(CancellationToken token = default)
        {
            Android.Widget.Toast.MakeText(Android.App.Application.Context, _text,
                _duration == ToastDuration.Long ? Android.Widget.ToastLength.Long : Android.Widget.ToastLength.Short).Show();
            return Task.CompletedTask;
        }
    }
}

namespace CommunityToolkit.Maui.Views
{
    public class Popup : ContentView
    {
        private static readonly List<Popup> Shown = new();

        public static readonly BindableProperty SizeProperty = BindableProperty.Create(nameof(Size), typeof(Size), typeof(Popup), Size.Zero);

        public Size Size { get => (Size)GetValue(SizeProperty); set => SetValue(SizeProperty, value); }

        /// <summary>The popups on screen, oldest first.</summary>
        public static IReadOnlyList<Popup> Open
        {
            get { lock (Shown) return Shown.ToList(); }
        }

        internal void ShowOn(Page page)
        {
            Parent = page;
            lock (Shown) Shown.Add(this);
        }

        /// <summary>
        /// The result is dropped here, while in the toolkit it becomes the result that the caller
        /// opening the popup awaits.
        /// </summary>
        public Task CloseAsync(object? result = null, CancellationToken token = default)
        {
            lock (Shown) Shown.Remove(this);
            Parent = null;
            return Task.CompletedTask;
        }
    }

    public static class PopupExtensions
    {
        public static void ShowPopup(this Page page, Popup popup) => popup.ShowOn(page);
    }
}

namespace CommunityToolkit.Maui.Behaviors
{
    /// <summary>
    /// This only holds the colour, while the toolkit's behaviour tints the attached image with it.
    /// </summary>
    public class IconTintColorBehavior : Behavior<View>
    {
        public static readonly BindableProperty TintColorProperty = BindableProperty.Create(nameof(TintColor), typeof(Color), typeof(IconTintColorBehavior));

        public Color? TintColor { get => (Color?)GetValue(TintColorProperty); set => SetValue(TintColorProperty, value); }
    }
}
