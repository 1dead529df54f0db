// Stand-in for the phone: starts the app as Android does, shows its screen as numbered text lines
// and carries out touches and other things that happen to a phone.
using System.Globalization;
using System.Reflection;
using System.Text;
using Android.App;
using Android.Runtime;
using CommunityToolkit.Maui.Behaviors;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Controls.Maps;
using MR.Gestures;
using Plugin.BLE;
using Syncfusion.Maui.Barcode;
using Syncfusion.Maui.Buttons;
using Syncfusion.Maui.Core;
using Syncfusion.Maui.Inputs;
using Syncfusion.Maui.Popup;
using Syncfusion.Maui.SignaturePad;
using ZXing.Net.Maui.Controls;
using Popup = CommunityToolkit.Maui.Views.Popup;

namespace RensaZa.Device;

/// <summary>One line of the screen; touching it acts on its element.</summary>
public record ScreenLine(string Text, Element? Element, Action? Tap = null);

public sealed partial class Handset
{
    public static readonly Size ScreenSize = new(360, 640);

    private readonly List<string> _systemLines = new();
    private readonly List<object> _dialogs = new();
    private readonly Dictionary<string, PermissionStatus> _permissions = new();
    private List<ScreenLine> _lines = new();
    private IServiceProvider _services = null!;
    private bool _laidOut;

    private Handset(string dataDirectory)
    {
        DataDirectory = Directory.CreateDirectory(dataDirectory).FullName;
        Ui = new UiThread();
        Ui.Crashed += e =>
        {
            CrashedWith = e;
            ShowSystem("App abgestürzt: " + e.Message);
        };
    }

    public string DataDirectory { get; }
    public UiThread Ui { get; }
    public PhoneNetwork Network { get; } = new();
    public PhoneGps Gps { get; } = new();
    public List<SimulatedGate> Gates { get; } = new();
    public Exception? CrashedWith { get; private set; }
    public bool InBackground { get; private set; }

    /// <summary>Everything the system showed besides the app since start: toasts, notifications, opened apps.</summary>
    public List<string> SystemLog { get; } = new();

    public Window Window => (Window)Microsoft.Maui.Controls.Application.Current!.Windows[0];

    public Page CurrentPage => Window.Page is NavigationPage navigation ? navigation.CurrentPage : Window.Page!;

    /// <summary>
    /// Starts the phone on its data folder (kept between runs) and launches the app. A referrer is
    /// what the store hands over at the app's first start.
    /// </summary>
    public static Handset Start(string dataDirectory, string? installReferrer = null, IEnumerable<(string Serial, string Keycode)>? gates = null)
    {
        var phone = new Handset(dataDirectory);
        // Both the default culture for new threads and, on the UI thread below, the current
        // culture are fixed to de-AT whatever the host uses, unlike a phone, whose culture follows
        // its language setting.
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.DefaultThreadCurrentUICulture = new CultureInfo("de-AT");
        Phone.DataDirectory = phone.DataDirectory;
        Phone.InstallReferrer = installReferrer;
        Phone.Shown += phone.ShowSystem;
        foreach (var (serial, keycode) in gates ?? [])
            phone.AddGate(serial, keycode);

        phone.Ui.Invoke(() =>
        {
            CultureInfo.CurrentCulture = CultureInfo.CurrentUICulture = new CultureInfo("de-AT");
            Essentials.Install(phone);
            PermissionAnswers.Phone = phone;
            PermissionAnswers.Install();
            DispatcherProvider.SetCurrent(new UiDispatcher(phone.Ui));

            // As Android reads the manifest: the application class, then the launcher activity.
            var app = typeof(Droid.MainApplication).Assembly;
            var applicationType = app.GetTypes().Single(t => t.GetCustomAttribute<ApplicationAttribute>() != null);
            var activityType = app.GetTypes().Single(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);
            var application = (Android.App.Application)Activator.CreateInstance(applicationType, IntPtr.Zero, JniHandleOwnership.DoNotTransfer)!;
            var instrumentation = new Instrumentation();
            instrumentation.CallApplicationOnCreate(application);
            phone._services = ((IPlatformApplication)application).Services;
            var activity = (Activity)Activator.CreateInstance(activityType)!;
            instrumentation.CallActivityOnCreate(activity, null);
            AlertReceiver.Attach(phone.Window, phone);
            instrumentation.CallActivityOnResume(activity);
        });
        phone.Settle();
        return phone;
    }

    public void AddGate(string serialNumber, string keycode)
    {
        var gate = new SimulatedGate(this, serialNumber, keycode, Guid.NewGuid());
        Gates.Add(gate);
        ((BluetoothLE)CrossBluetoothLE.Current).RadioAdapter.SetInRange(gate, true);
    }

    public PermissionStatus PermissionOf(string name)
    {
        // A permission missing from the table counts as granted, whereas Android starts runtime
        // permissions as not granted until the user allows them.
        lock (_permissions) return _permissions.GetValueOrDefault(name, PermissionStatus.Granted);
    }

    public void ShowSystem(string line)
    {
        lock (_systemLines)
        {
            _systemLines.Add(line);
            SystemLog.Add(line);
        }
    }

    internal void OpenDialog(object arguments)
    {
        lock (_dialogs) _dialogs.Add(arguments);
    }

    /// <summary>The screen as text, each line numbered for touches.</summary>
    public string Screen() => Ui.Invoke(Render);

    /// <summary>Carries out one command (see Help) and returns the screen once the app has settled.</summary>
    public string Do(string command)
    {
        var result = Execute(command.Trim());
        Settle();
        var screen = Screen();
        return result is null ? screen : result + "\n" + screen;
    }

    /// <summary>Waits until the screen shows the text; false after the timeout.</summary>
    public bool WaitFor(string text, int milliseconds = 10000) => WaitUntil(() => Screen().Contains(text), milliseconds);

    public bool WaitUntil(Func<bool> condition, int milliseconds = 10000)
    {
        var deadline = DateTime.UtcNow.AddMilliseconds(milliseconds);
        while (DateTime.UtcNow < deadline)
        {
            if (condition()) return true;
            Thread.Sleep(100);
        }
        return condition();
    }

    /// <summary>Waits until the UI thread is idle and the screen has stopped changing.</summary>
    public void Settle(int maxMilliseconds = 5000)
    {
        var deadline = DateTime.UtcNow.AddMilliseconds(maxMilliseconds);
        string? last = null;
        var stable = 0;
        while (DateTime.UtcNow < deadline && stable < 3)
        {
            Thread.Sleep(100);
            if (!Ui.IsIdle) { stable = 0; continue; }
            var now = Ui.Invoke(() => string.Join("\n", BuildLines().Select(l => l.Text)));
            stable = now == last ? stable + 1 : 0;
            last = now;
        }
    }

    private string Render()
    {
        _lines = BuildLines();
        var text = new StringBuilder();
        text.AppendLine($"===== {CurrentPage.GetType().Name}{(InBackground ? " (im Hintergrund)" : "")} =====");
        for (var i = 0; i < _lines.Count; i++)
            text.AppendLine($"{i + 1,3}  {_lines[i].Text.Trim().Replace("\n", "\n       ")}");
        lock (_systemLines)
        {
            foreach (var line in _systemLines)
                text.AppendLine("  »  " + line);
            _systemLines.Clear();
        }
        return text.ToString().TrimEnd();
    }

    private List<ScreenLine> BuildLines()
    {
        var lines = new List<ScreenLine>();
        var page = CurrentPage;
        _laidOut = false;
        foreach (var p in Window.Page!.Navigation.NavigationStack.Append(Window.Page).Append(page))
            if (p != null) SetPlatformEnabled(p);

        var popups = new List<SfPopup>();
        Walk(page, lines, popups);
        foreach (var popup in Popup.Open)
        {
            lines.Add(new ScreenLine("┌─ Popup", popup));
            Walk(popup, lines, popups);
            lines.Add(new ScreenLine("└─", popup));
        }
        foreach (var popup in popups)
        {
            lines.Add(new ScreenLine($"┌─ {popup.HeaderTitle}", popup));
            lines.Add(new ScreenLine($"│ {popup.Message}", popup));
            lines.Add(new ScreenLine("└─ " + string.Join("  ", popup.Buttons.Select(b => $"[{b}]")), popup));
        }
        lock (_dialogs)
            foreach (var dialog in _dialogs)
                switch (dialog)
                {
                    case AlertArguments alert:
                        lines.Add(new ScreenLine($"┌─ {alert.Title}", null));
                        lines.Add(new ScreenLine($"│ {alert.Message}", null));
                        lines.Add(new ScreenLine($"└─ [{alert.Accept}]" + (alert.Cancel is null ? "" : $"  [{alert.Cancel}]"), null));
                        break;
                    case ActionSheetArguments sheet:
                        lines.Add(new ScreenLine($"┌─ {sheet.Title}", null));
                        foreach (var button in sheet.Buttons)
                            lines.Add(new ScreenLine($"│ [{button}]", null));
                        lines.Add(new ScreenLine($"└─ [{sheet.Cancel}]", null));
                        break;
                }
        foreach (var dialog in AndroidX.AppCompat.App.AlertDialog.Showing)
        {
            lines.Add(new ScreenLine($"┌─ {dialog.Title}", null));
            lines.Add(new ScreenLine($"│ {dialog.Message}", null));
            lines.Add(new ScreenLine("└─ " + string.Join("  ", dialog.Buttons.Select(b => $"[{b}]")), null));
        }
        foreach (var notification in NotificationManager.Active)
            lines.Add(new ScreenLine($"[Benachrichtigung] {notification.Title}: {notification.Text}", null));
        return lines;
    }

    private static readonly PropertyInfo IsPlatformEnabled =
        typeof(VisualElement).GetProperty("IsPlatformEnabled", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public)!;

    private static void SetPlatformEnabled(Page page) => IsPlatformEnabled.SetValue(page, true);

    private void Walk(Element element, List<ScreenLine> lines, List<SfPopup> popups)
    {
        if (element is VisualElement { IsVisible: false })
            return;
        // With no platform to size views, a view still at negative width triggers one layout pass
        // for the whole page, and BuildLines resets the flag so each screen build lays out at most
        // once.
        if (element is View { Width: < 0 } && !_laidOut)
            LayOut();

        switch (element)
        {
            case SfPopup popup:
                if (popup.IsOpen) popups.Add(popup);
                return;
            case Label label when !string.IsNullOrWhiteSpace(label.Text ?? label.FormattedText?.ToString()):
                lines.Add(new ScreenLine((label.Text ?? label.FormattedText!.ToString()) + (label.TextColor?.ToArgbHex() == "#008000" ? " ✓" : ""), label));
                return;
            case Entry entry:
                lines.Add(new ScreenLine($"[Eingabe{(string.IsNullOrEmpty(entry.Placeholder) ? "" : " " + entry.Placeholder)}] {entry.Text}{(entry.IsFocused ? "|" : "")}", entry));
                return;
            case Editor editor:
                lines.Add(new ScreenLine($"[Textfeld] {editor.Text}", editor));
                return;
            case Microsoft.Maui.Controls.Button button:
                lines.Add(new ScreenLine($"[ {button.Text} ]", button));
                return;
            case DatePicker date:
                lines.Add(new ScreenLine($"[Datum] {date.Date:dd.MM.yyyy}", date));
                return;
            case TimePicker time:
                lines.Add(new ScreenLine($"[Uhrzeit] {time.Time:hh\\:mm}", time));
                return;
            case Microsoft.Maui.Controls.Image image:
                if (image.Source is { } source)
                    lines.Add(new ScreenLine($"[{(image is Views.ImageButton ? "Knopf" : "Bild")} {ImageName(source)}{Tint(image)}]", image));
                return;
            case SfTextInputLayout input:
                if (!string.IsNullOrEmpty(input.Hint)) lines.Add(new ScreenLine(input.Hint + ":", input));
                if (input.Content != null) Walk(input.Content, lines, popups);
                if (input.HasError && !string.IsNullOrEmpty(input.ErrorText)) lines.Add(new ScreenLine("  ⚠ " + input.ErrorText, input));
                return;
            case Syncfusion.Maui.DataGrid.SfDataGrid grid:
                foreach (var row in Descendants(grid).OfType<HorizontalStackLayout>())
                    lines.Add(new ScreenLine(string.Join("  ", row.Children.OfType<Label>().Select(c => c.Text?.Trim())), row));
                return;
            case SfCheckBox check:
                lines.Add(new ScreenLine($"[{(check.IsChecked == true ? "x" : " ")}] {check.Text}", check, () => check.IsChecked = check.IsChecked != true));
                return;
            case SfRating rating:
                lines.Add(new ScreenLine($"[Bewertung] {new string('★', (int)rating.Value)}{new string('☆', rating.ItemCount - (int)rating.Value)}", rating));
                return;
            case SfBarcodeGenerator barcode:
                lines.Add(new ScreenLine($"[QR-Code] {barcode.Value}", barcode));
                return;
            case SfSignaturePad pad:
                lines.Add(new ScreenLine($"[Unterschriftfeld] {pad.StrokeCount} Striche", pad));
                return;
            case CameraBarcodeReaderView camera:
                lines.Add(new ScreenLine("[Kamera]", camera));
                return;
            case Microsoft.Maui.Controls.Maps.Map map:
                AttachHandler(map, () => (IElementHandler)_services.GetRequiredService<IMauiHandlersFactory>().GetHandler(map.GetType())!);
                var points = map.MapElements.OfType<Polyline>().Sum(p => p.Geopath.Count);
                var shown = (map.Handler?.PlatformView as Microsoft.Maui.Maps.Platform.MapView)?.Region ?? map.VisibleRegion;
                lines.Add(new ScreenLine($"[Karte] {(shown is null ? "ohne Ausschnitt" : "Ausschnitt " + shown)} · Strecke {points} Punkte{(map.IsShowingUser ? " · Standort" : "")}", map));
                return;
            case Microsoft.Maui.Controls.WebView web:
                var handler = (PhoneWebViewHandler)AttachHandler(web, () => new PhoneWebViewHandler());
                lines.Add(new ScreenLine($"[Web] {handler.Page?.Url ?? (web.Source as UrlWebViewSource)?.Url}", web));
                if (handler.Page is { } page)
                {
                    if (page.Text.Length > 0) lines.Add(new ScreenLine(page.Text, web));
                    foreach (var (text, href) in page.Links)
                        lines.Add(new ScreenLine($"[Link] {text}", web, () => handler.Follow(href)));
                }
                return;
            case ActivityIndicator { IsRunning: true }:
                lines.Add(new ScreenLine("(bitte warten …)", element));
                return;
        }

        var before = lines.Count;
        foreach (var child in ((IVisualTreeElement)element).GetVisualChildren().OfType<Element>())
            Walk(child, lines, popups);
        if (element is Views.GestureBorder && lines.Count == before)
            lines.Add(new ScreenLine($"[{element.StyleId ?? "Fläche"}]", element));
    }

    private IElementHandler AttachHandler(View view, Func<IElementHandler> create)
    {
        if (view.Handler is { } existing) return existing;
        var handler = create();
        handler.SetMauiContext(new MauiContext(_services));
        view.Handler = (IViewHandler)handler;
        return handler;
    }

    /// <summary>
    /// Lays the page out at the phone's size, as the platform would: each layout measures and
    /// arranges its children. Views without a platform measure empty.
    /// </summary>
    private void LayOut()
    {
        _laidOut = true;
        IView page = CurrentPage;
        page.Measure(ScreenSize.Width, ScreenSize.Height);
        page.Arrange(new Rect(Point.Zero, ScreenSize));
        ArrangeChildren(page);
    }

    private static void ArrangeChildren(IView view)
    {
        var frame = view.Frame;
        // Frames left negative or infinite by measuring without a platform are reset to empty, so
        // the layouts below get a usable size.
        if (!(frame.Width >= 0 && double.IsFinite(frame.Width) && frame.Height >= 0 && double.IsFinite(frame.Height)))
            view.Arrange(Rect.Zero);
        if (view is ICrossPlatformLayout layout && view.Frame.Width > 0 && view.Frame.Height > 0)
        {
            try
            {
                layout.CrossPlatformMeasure(view.Frame.Width, view.Frame.Height);
                layout.CrossPlatformArrange(new Rect(Point.Zero, view.Frame.Size));
            }
            catch (InvalidOperationException)
            {
                // a layout that needs platform measurements stays unarranged; its children get empty frames
            }
        }
        foreach (var child in ((IVisualTreeElement)view).GetVisualChildren().OfType<IView>())
            ArrangeChildren(child);
    }

    private static string ImageName(ImageSource source) => source switch
    {
        FileImageSource file => file.File,
        UriImageSource uri => uri.Uri?.ToString() ?? "",
        _ => "Foto"
    };

    private static string Tint(Microsoft.Maui.Controls.Image image) =>
        image.Behaviors.OfType<IconTintColorBehavior>().FirstOrDefault()?.TintColor is { } color ? " " + color.ToArgbHex() : "";
}
