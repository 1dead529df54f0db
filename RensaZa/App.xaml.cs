/*
 * Runs the app's startup and lifecycle: the constructor handles a one-time first launch, runs a
 * sync, shows the start page inside a navigation stack, subscribes to notification taps and starts
 * Firebase setup in the background. Lifecycle callbacks are passed to whichever PageBase sits on
 * top of the navigation stack. Orientation and status-bar changes are broadcast through
 * WeakReferenceMessenger under string tokens. Deep links, whether from the clipboard on a first
 * iOS launch or from app-link requests, go to the authentication manager. A tapped notification
 * opens the messages page.
 */
using CommunityToolkit.Mvvm.Messaging;
using CommunityToolkit.Mvvm.Messaging.Messages;
using RensaZa.Database;
using RensaZa.Pages;
using RensaZa.Utils;
using RensaZa.Utils.Api;
using RensaZa.Utils.DependencyService;
using RensaZa.Utils.Message;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Storage;
using ApplicationModel = Microsoft.Maui.ApplicationModel;

namespace RensaZa;

public partial class App
{
    /// <summary>
    /// These strings serve as messenger tokens, so a receiver registered with the same token gets
    /// only that kind of message.
    /// </summary>
    public const string StartLocationServiceMessage = "StartLocationService";
    public const string StopLocationServiceMessage = "StopLocationService";
    public const string ApplyHideStatusBarMessage = "ApplyHideStatusBarMessage";
    public const string ApplyOrientationMessage = "ApplyOrientationMessage";
    private bool _isHideStatusbar = false;
    private ScreenOrientation _currentOrientation = ScreenOrientation.Portrait;

    public App()
    {
        InitializeComponent();

        // The flag file is created before HandleFirstStartup runs, so the first-launch handling is
        // not repeated on a later launch even if it fails. Dispose closes the file handle that
        // File.Create opened.
        if (!File.Exists(FirstStartupFlagFilename))
        {
            File.Create(FirstStartupFlagFilename).Dispose();
            HandleFirstStartup();
        }

        SyncClass.Inst.Sync(true);
        MainPage = new NavigationPage(new StartPage());

        NotificationManager.MessageTapped += NotificationManagerOnMessageTapped;
        
        Task.Run(NotificationManager.Inst.InitializeFirebase);

        MainPage.Dispatcher.DispatchAsync(
            async () =>
            {
                var pluginBleVersion = System.Reflection.Assembly.GetAssembly(typeof(Plugin.BLE.CrossBluetoothLE))?.GetName().Version?.ToString();
                if(pluginBleVersion != "3.0.0.0")
                {
                    await Task.Delay(5000);
                    await MainPage.DisplayAlert("Falsche BLE Plugin Version", $"Achtung! Es wird momentan eine falsche Version des BLE Plugins verwendet. \nVerwendete Version: {pluginBleVersion}\nBenötigte Version: 3.0.0.0", "OK");
                }
            });

    }

    /// <summary>
    /// Static shortcuts to the singleton instances used throughout the class.
    /// </summary>
    private static AuthenticationManager AuthenticationManager => AuthenticationManager.Inst;
    private static NotificationManager NotificationManager => NotificationManager.Inst;

    public ScreenOrientation CurrentOrientation
    {
        get => _currentOrientation;
        // Broadcasts on every assignment, including when the value is unchanged.
        set
        {
            _currentOrientation = value;
            WeakReferenceMessenger.Default.Send(new ApplyOrientation(value), ApplyOrientationMessage);
        }
    }

    public bool HideStatusbar
    {
        get => _isHideStatusbar;
        set
        {
            _isHideStatusbar = value;
            WeakReferenceMessenger.Default.Send(new ValueChangedMessage<bool>(value), ApplyHideStatusBarMessage);
        }
    }

    private static string FirstStartupFlagFilename => Path.Combine(FileSystem.AppDataDirectory, "first_startup.flag");
    /// <summary>
    /// Takes the last entry of the navigation stack, which is the page currently shown, and gives
    /// null when that page is not a PageBase.
    /// </summary>
    public static PageBase? CurrentPage => Application.Current?.MainPage?.Navigation.NavigationStack?[^1] as PageBase;

    /// <summary>
    /// Because the method is async void, callers cannot await it. The write-permission request
    /// starts only after the read request completes.
    /// </summary>
    public async void CalendarPermissionCheck()
    {
        await ApplicationModel.Permissions.RequestAsync<ApplicationModel.Permissions.CalendarRead>();
        await ApplicationModel.Permissions.RequestAsync<ApplicationModel.Permissions.CalendarWrite>();
    }

    private static void HandleFirstStartup()
    {
        if (DeviceInfo.Platform == DevicePlatform.iOS)
        {
            if (!Clipboard.HasText)
            {
                return;
            }
            
            var app = Application.Current;
            if(app == null)
            {
                return;
            }

            // The alert is dispatched rather than shown at once, so it runs after the constructor
            // has assigned MainPage, which CurrentPage reads.
            app.Dispatcher.DispatchAsync(async () =>
            {
                var response = await CurrentPage!.ShowAlert("Anmeldung übernehmen",
                    "Falls Sie die App über einen Link installiert haben, können sie sich nun direkt anmelden. Dazu benötigen wir Zugriff auf die Zwischenablage. Möchten Sie dies erlauben?",
                    "Weiter",
                    "Abbrechen");
                if (!response) return;

                try
                {
                    var linkText = await Clipboard.GetTextAsync();

                    // When the clipboard holds no text, the Uri is built from an empty string and
                    // throws. The catch below then asks the user to log in manually.
                    var uri = new Uri(linkText ?? string.Empty);
                    await AuthenticationManager.TryLogInByUri(uri);
                }
                catch (Exception ex)
                {
                    // An empty cancel text is passed, so the alert offers only "Ok".
                    await CurrentPage.ShowAlert("Fehler",
                        "Die Zwischenablage konnte nicht verarbeitet werden. Bitte melden Sie sich manuell an.",
                        "Ok", "");
                    LogUtils.Log($"Couldn't use deep link on first startup: {ex}");
                }
            }); 
        }
        else if (DeviceInfo.Platform == DevicePlatform.Android)
        {
            DependencyService.Get<ICrossPlatform>().ConnectToInstallReferrerClient();
        }
    }

    protected override void OnStart()
    {
        CurrentPage?.OnStart();
    }

    protected override void OnSleep()
    {
        var page = CurrentPage;
        
        if(page is null)
            return;
        
        page.OnSleep();
            
        // On iOS, the page's disappearing callback is invoked here in addition to OnSleep.
        if (DeviceInfo.Platform == DevicePlatform.iOS)
            page.CallOnDisappearing();
    }

    protected override void OnResume()
    {
        var page = CurrentPage;
        
        if(page is null)
            return;
        
        page.OnResume();
            
        if (DeviceInfo.Platform == DevicePlatform.iOS)
            page.CallOnAppearing();
    }

    protected override void OnAppLinkRequestReceived(Uri uri)
    {
        // The login runs on a background thread and is not awaited, so the base handler is called
        // straight away.
        Task.Run(() => AuthenticationManager.TryLogInByUri(uri));
        base.OnAppLinkRequestReceived(uri);
    }

    private void NotificationManagerOnMessageTapped(object? source, 
        Plugin.Firebase.CloudMessaging.EventArgs.FCMNotificationTappedEventArgs fcmNotificationTappedEventArgs)
    {
        var credential = AuthenticationManager.CurrentCredential;
        // Taps are ignored when nobody is logged in, because MessagesPage needs a credential. The
        // push runs on the dispatcher without animation.
        if (credential == null)
            return;
        var pushPage = new MessagesPage(credential);
        Dispatcher.Dispatch(() => Application.Current?.MainPage?.Navigation.PushAsync(pushPage, false));
    }
}
