// Stand-in for the phone: the touches and events the device program takes.
using System.Globalization;
using Android.App;
using Microsoft.Maui.Controls.Internals;
using MR.Gestures;
using Plugin.BLE;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.Firebase.CloudMessaging;
using Syncfusion.Maui.Core;
using Syncfusion.Maui.Inputs;
using Syncfusion.Maui.Popup;
using Syncfusion.Maui.SignaturePad;
using ZXing.Net.Maui.Controls;
using GeolocatorPosition = GeolocatorPlugin.Abstractions.Position;

namespace RensaZa.Device;

public sealed partial class Handset
{
    public const string Help = """
        tap N | long N           touch line N briefly or long
        type N TEXT              enter TEXT into the field of line N (date dd.MM.yyyy, time HH:mm, stars 0-5)
        sign N                   draw a signature on the pad of line N
        swipe left|right|up|down swipe across the page
        back | home | open       system back button (closes an open dialog first), home screen, back to the app
        answer TEXT              press the button TEXT of the dialog, popup or action sheet shown
        scan TEXT                the camera sees a code with TEXT
        gps LAT LON [ACCURACY]   a location fix (accuracy in m, default 5)
        push TITLE               a push message for the signed-in ticket arrives
        tapnotification          tap the newest notification
        link URI                 open the app through a link
        perm NAME granted|denied answer permission NAME (Camera, LocationWhenInUse, LocationAlways, Bluetooth)
        bluetooth on|off | location on|off | network on|off
        wait MS | screen | help | quit
        """;

    /// <summary>Carries out a command; returns a message when it could not be done.</summary>
    private string? Execute(string command)
    {
        var parts = command.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        var verb = parts.Length > 0 ? parts[0].ToLowerInvariant() : "";
        var rest = parts.Length > 1 ? parts[1].Trim() : "";
        try
        {
            switch (verb)
            {
                case "": case "screen": return null;
                case "help": return Help;
                case "tap": return Touch(Line(rest), longPress: false);
                case "long": return Touch(Line(rest), longPress: true);
                case "type":
                {
                    var args = rest.Split(' ', 2);
                    return Type(Line(args[0]), args.Length > 1 ? args[1] : "");
                }
                case "sign": return Sign(Line(rest));
                case "swipe": return Swipe(Enum.Parse<Direction>(rest, ignoreCase: true));
                case "back":
                    if (Ui.Invoke(AndroidX.AppCompat.App.AlertDialog.CancelNewest)) return null;
                    if (!Ui.Invoke(() => ((IWindow)Window).BackButtonClicked())) Ui.Invoke(() => Background(true));
                    return null;
                case "home":
                    Ui.Invoke(() => Background(true));
                    return null;
                case "open":
                    Ui.Invoke(() => Background(false));
                    return null;
                case "answer": return Answer(rest);
                case "scan":
                    var camera = Ui.Invoke(() => Descendants(CurrentPage).OfType<CameraBarcodeReaderView>().FirstOrDefault());
                    if (camera is null) return "Keine Kamera offen";
                    camera.Detect(rest);
                    return null;
                case "gps": return Fix(rest);
                case "push":
                    // A push reaches only the first subscribed topic and always has the same body
                    // text, while Firebase delivers each message to the topic its sender
                    // addresses.
                    var topic = FirebaseCloudMessagingImplementation.Topics.FirstOrDefault();
                    if (topic is null) return "Push nicht zugestellt: kein Thema abonniert";
                    Ui.Invoke(() => FirebaseCloudMessagingImplementation.OnMessageReceived(topic, new FCMNotification(rest, "Neue Nachricht Ihrer Fahrschule")));
                    return null;
                case "tapnotification":
                    return Ui.Invoke(NotificationManager.TapNewest) ? null : "Keine Benachrichtigung";
                case "link":
                    Ui.Invoke(() => Microsoft.Maui.Controls.Application.Current!.SendOnAppLinkRequestReceived(new Uri(rest)));
                    return null;
                case "perm":
                {
                    var args = rest.Split(' ');
                    // Any word other than "granted" counts as denied. A missing second word throws
                    // IndexOutOfRangeException, which the catch below reports as an unusable
                    // command.
                    lock (_permissions) _permissions[args[0]] = args[1] == "granted" ? PermissionStatus.Granted : PermissionStatus.Denied;
                    return null;
                }
                case "bluetooth":
                    Android.Runtime.Phone.BluetoothEnabled = rest == "on";
                    ((BluetoothLE)CrossBluetoothLE.Current).State = rest == "on" ? BluetoothState.On : BluetoothState.Off;
                    return null;
                case "location":
                    Android.Runtime.Phone.GpsEnabled = rest == "on";
                    return null;
                case "network":
                    Ui.Invoke(() => Network.NetworkAccess = rest == "on" ? Microsoft.Maui.Networking.NetworkAccess.Internet : Microsoft.Maui.Networking.NetworkAccess.None);
                    return null;
                case "wait":
                    Thread.Sleep(int.Parse(rest));
                    return null;
                default:
                    return $"Unbekannter Befehl: {verb}\n{Help}";
            }
        }
        catch (Exception e) when (e is FormatException or ArgumentException or IndexOutOfRangeException)
        {
            return $"Befehl nicht ausführbar: {e.Message}";
        }
    }

    private ScreenLine Line(string number)
    {
        var index = int.Parse(number) - 1;
        if (_lines.Count == 0) Screen();
        if (index < 0 || index >= _lines.Count) throw new ArgumentException($"Zeile {number} gibt es nicht");
        return _lines[index];
    }

    private string? Touch(ScreenLine line, bool longPress)
    {
        if (line.Tap != null)
        {
            Ui.Invoke(line.Tap);
            return null;
        }

        for (var element = line.Element; element != null; element = element.Parent)
        {
            switch (element)
            {
                case Microsoft.Maui.Controls.Button button:
                    Ui.Invoke(() =>
                    {
                        Unfocus();
                        ((IButton)button).Pressed();
                        ((IButton)button).Released();
                        ((IButton)button).Clicked();
                    });
                    return null;
                case SfEffectsView effects:
                    Ui.Invoke(() => effects.Touch(longPress));
                    return null;
                case Entry or Editor or DatePicker or TimePicker:
                    Ui.Invoke(() => Focus((VisualElement)element));
                    return null;
                case VisualElement visual when GestureHandler.For(visual) is { } gestures:
                    // Every touch lands at the element's centre, and negative sizes count as zero,
                    // so an element that has not been laid out is touched at (0, 0).
                    var center = new Point(Math.Max(visual.Width, 0) / 2, Math.Max(visual.Height, 0) / 2);
                    Ui.Invoke(() =>
                    {
                        Unfocus();
                        gestures.Raise("Down", new DownUpEventArgs { Center = center });
                    });
                    if (longPress)
                    {
                        // Long enough for the app's long-press timers.
                        Thread.Sleep(ClickBehaviourDelay);
                        Ui.Invoke(() => gestures.Raise("LongPressing", new LongPressEventArgs { Center = center }));
                    }
                    Ui.Invoke(() =>
                    {
                        gestures.Raise("Up", new DownUpEventArgs { Center = center });
                        if (!longPress) gestures.Raise("Tapped", new TapEventArgs { Center = center });
                    });
                    return null;
            }
        }
        return "Hier lässt sich nichts berühren";
    }

    private const int ClickBehaviourDelay = 1500;

    private string? Type(ScreenLine line, string text)
    {
        var target = line.Element is null ? null : Ui.Invoke(() => Descendants(line.Element).FirstOrDefault(e => e is InputView or DatePicker or TimePicker or SfRating));
        switch (target)
        {
            case InputView input:
                Ui.Invoke(() =>
                {
                    Focus(input);
                    input.Text = text;
                });
                return null;
            case DatePicker date:
                var day = DateTime.ParseExact(text, "dd.MM.yyyy", CultureInfo.InvariantCulture);
                Ui.Invoke(() =>
                {
                    Focus(date);
                    date.Date = day;
                });
                return null;
            case TimePicker time:
                var at = TimeSpan.ParseExact(text, "hh\\:mm", CultureInfo.InvariantCulture);
                Ui.Invoke(() =>
                {
                    Focus(time);
                    time.Time = at;
                });
                return null;
            case SfRating rating:
                Ui.Invoke(() => rating.Value = double.Parse(text, CultureInfo.InvariantCulture));
                return null;
            default:
                return "Hier lässt sich nichts eingeben";
        }
    }

    private string? Sign(ScreenLine line)
    {
        var pad = line.Element is null ? null : Ui.Invoke(() => Descendants(line.Element).OfType<SfSignaturePad>().FirstOrDefault());
        if (pad is null) return "Hier ist kein Unterschriftfeld";
        Ui.Invoke(() =>
        {
            var width = pad.Width > 0 ? pad.Width : 360;
            var height = pad.Height > 0 ? pad.Height : 480;
            // Every signature is the same zigzag of 12 points. x runs from 20% to 75% of the width
            // in 5% steps (0.2 + 11 × 0.05 = 0.75), and y alternates between 40% and 60% of the
            // height. A pad that has not been laid out counts as 360 × 480.
            pad.AddStroke(Enumerable.Range(0, 12).Select(i => new Point(width * (0.2 + i * 0.05), height * (i % 2 == 0 ? 0.4 : 0.6))));
        });
        return null;
    }

    private string? Swipe(Direction direction)
    {
        var root = Ui.Invoke(() => (CurrentPage as ContentPage)?.Content);
        if (root is null || GestureHandler.For(root) is not { } gestures) return "Diese Seite reagiert nicht auf Wischen";
        Ui.Invoke(() => gestures.Raise("Swiped", new SwipeEventArgs { Direction = direction }));
        return null;
    }

    private string? Answer(string text)
    {
        return Ui.Invoke(() =>
        {
            foreach (var popup in Descendants(CurrentPage).OfType<SfPopup>().Where(p => p.IsOpen).Reverse())
                if (popup.Press(text)) return null;

            lock (_dialogs)
                foreach (var dialog in _dialogs.AsEnumerable().Reverse().ToList())
                {
                    switch (dialog)
                    {
                        case AlertArguments alert when text == alert.Accept || text == alert.Cancel:
                            _dialogs.Remove(dialog);
                            alert.SetResult(text == alert.Accept);
                            return null;
                        case ActionSheetArguments sheet when sheet.Buttons.Contains(text) || text == sheet.Cancel || text == sheet.Destruction:
                            _dialogs.Remove(dialog);
                            sheet.SetResult(text);
                            return null;
                    }
                }

            foreach (var dialog in AndroidX.AppCompat.App.AlertDialog.Showing.Reverse())
                if (dialog.Press(text)) return null;
            return (string?)$"Keine Schaltfläche \"{text}\"";
        });
    }

    private string? Fix(string text)
    {
        var values = text.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray();
        var accuracy = values.Length > 2 ? values[2] : 5;
        var now = DateTimeOffset.Now;
        Ui.Invoke(() => Gps.Fix(new Location(values[0], values[1]) { Accuracy = accuracy, Timestamp = now }));
        GeolocatorPlugin.Geolocator.OnPosition(new GeolocatorPosition { Latitude = values[0], Longitude = values[1], Accuracy = accuracy, Timestamp = now });
        return null;
    }

    private void Background(bool background)
    {
        InBackground = background;
        var activity = Android.Runtime.Phone.ForegroundActivity!;
        // Leaving the app only pauses the activity, and returning only resumes it, while Android
        // also stops an activity that goes fully out of view and restarts it on return.
        if (background) new Instrumentation().CallActivityOnPause(activity);
        else new Instrumentation().CallActivityOnResume(activity);
        if (background) ShowSystem("Startbildschirm");
    }

    private VisualElement? _focused;

    private void Focus(VisualElement element)
    {
        if (_focused == element) return;
        Unfocus();
        _focused = element;
        ((IView)element).IsFocused = true;
    }

    private void Unfocus()
    {
        if (_focused is IView focused) focused.IsFocused = false;
        _focused = null;
    }

    private static IEnumerable<Element> Descendants(Element element)
    {
        yield return element;
        foreach (var child in ((IVisualTreeElement)element).GetVisualChildren().OfType<Element>())
        foreach (var descendant in Descendants(child))
            yield return descendant;
    }
}
