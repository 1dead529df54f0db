/*
 * Code-behind of the start page: button, swipe and long-press handlers that read the signed-in
 * credential and the customisation from AuthenticationManager, then show a toast or alert, hand
 * off to the browser, maps, dialer, SMS or mail app, or push another page. Codes read by the
 * scanner page are routed to OnScanResult, whose bool tells the scanner whether it is finished
 * (true) or should keep reading codes (false). Gate opening runs permission checks, fetches a
 * serial number and key code through RemoteDbConn, and passes them to OpenGate, which reaches the
 * gate over Bluetooth LE through Gates. The contact buttons share DropDown, which only asks the
 * user when there is more than one entry.
 */
using System.ComponentModel;
using CommunityToolkit.Maui.Views;
using RensaZa.Database;
using RensaZa.Model;
using RensaZa.Services;
using RensaZa.Utils;
using RensaZa.Utils.Api;
using RensaZa.Utils.DependencyService;
using RensaZa.Utils.Tracking;
using MR.Gestures;
using Plugin.BLE;
using LogUtils = RensaZa.Utils.LogUtils;
using Tools = RensaZa.Utils.Tools;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Controls.PlatformConfiguration;
using Microsoft.Maui.Platform;
using Microsoft.Maui.Devices.Sensors;

namespace RensaZa.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class StartPage : PageBase
    {
        public const int ActionButtonSize = 60;
        /// <summary>
        /// Backing field of ContactDetailsVisible; write it only through the property so bindings
        /// get notified.
        /// </summary>
        private bool _contactDetailsVisible;
        
        /// <summary>
        /// Exposes the shared TrackRecorder.Inst through the page instance.
        /// </summary>
        public TrackRecorder TrackRecorder => TrackRecorder.Inst;

        /// <summary>
        /// Toggled by InfoClicked; every set raises PropertyChanged, even when the value does not
        /// change.
        /// </summary>
        public bool ContactDetailsVisible
        {
            get => _contactDetailsVisible;
            set
            {
                _contactDetailsVisible = value;
                OnPropertyChanged(nameof(ContactDetailsVisible));
            }
        }

        /// <summary>
        /// Stored as a bindable property value; the handler below folds it into IsBusy together
        /// with the manager's busy flag.
        /// </summary>
        public bool IsPageBusy
        {
            get => (bool)GetValue(IsPageBusyProperty);
            set => SetValue(IsPageBusyProperty, value);
        }

        /// <summary>
        /// The Default customisation maps to "btn_location_norsavan.png", any other to
        /// "btn_location.png".
        /// </summary>
        public static Func<Customisation, string> GetAddressButtonIcon => customisation =>
            customisation == Customisation.Default ? "btn_location_norsavan.png" : "btn_location.png";

        /// <summary>
        /// True for text with at least one non-whitespace character; false for null, "" or blanks
        /// only.
        /// </summary>
        public static Func<string, bool> IsNotNullOrWhitespace => (s) => !string.IsNullOrWhiteSpace(s);

        public StartPage()
        {
            InitializeComponent();
            // Changes reported by the manager are mirrored into this page's busy state by the
            // handler below.
            AuthenticationManager.PropertyChanged += AuthenticationManagerOnPropertyChanged;
        }

        /// <summary>
        /// Each time the page appears it sets portrait as the App's current orientation, after the
        /// base handling.
        /// </summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();

            ((App)Application.Current!).CurrentOrientation = ScreenOrientation.Portrait;
        }

        /// <summary>
        /// nameof(IsBusy) is just the string "IsBusy", so this matches the manager's property of
        /// that name. IsBusy is recomputed only when the manager reports that change; the page
        /// counts as busy when either its own flag or the manager is busy.
        /// </summary>
        private void AuthenticationManagerOnPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case nameof(IsBusy):
                    IsBusy = IsPageBusy || AuthenticationManager.IsBusy;
                    break;
            }
        }

        /// <summary>
        /// Runs on a thread-pool task started by the scanner's detection handler, which is why
        /// toasts go through Dispatcher. True means the scanner was closed or left and no further
        /// codes are handled; false keeps it reading. Three forms are tried in order: "Android
        /// GUID" gate codes, "003|" login codes, then anything that parses as an absolute URI.
        /// </summary>
        private async Task<bool> OnScanResult(string result)
        {
            try
            {
                if (result.StartsWith("Android GUID"))
                {
                    // Split on spaces and line breaks; index 2 is the serial number used off iOS,
                    // index 5 the name searched for on iOS, and index 7 the key code.
                    string[] subs = result.Split(' ', '\n');

                    // Without permission the scanner is closed and true stops any further
                    // processing.
                    var btPermission = await RequestBluetoothPermission();
                    if (!btPermission)
                    {
                        await PopAsync();
                        return true;
                    }

                    // On iOS the gate is found by scanning for a device whose advertised name
                    // equals subs[5], and its Bluetooth id becomes the serial; Gates.OpenGate
                    // matches either a name or an id.
                    var serialNumber = DeviceInfo.Platform == DevicePlatform.iOS
                        ? await Gates.ScanForGuid(subs[5])
                        : subs[2];

                    // Short-circuit: OpenGate is skipped when the scan found nothing, and both
                    // failures show the same toast.
                    if (serialNumber is null || !await Gates.OpenGate(serialNumber, subs[7]))
                    {
                        await Dispatcher.DispatchAsync(() =>
                            NotificationManager.ShowToast(
                                "Schranke nicht erreichbar, veringern sie den Abstand zum Schranken und versuchen sie es erneut"));
                    }

                    // False even after a successful opening, so the scanner stays open and can
                    // read the next code.
                    return false;
                }

                if (result.StartsWith("003|"))
                {
                    string[] subs = result.Split('|');
                    // With fewer than 9 fields, subs[7] or subs[8] would be out of range, so the
                    // code is rejected with a format toast and the scanner keeps reading.
                    if (subs.Length < 9)
                    {
                        await Dispatcher.DispatchAsync(() =>
                            NotificationManager.ShowToast("Fehlerhaftes QR-Code Format"));
                        return false;
                    }

                    // subs[1] is passed as is, subs[7] is decrypted from Base64 first, and the
                    // flag is set only when subs[8] is exactly "true" in lower case.
                    var credentialAvailable =
                        await AuthenticationManager.TryLogIn(subs[1], NorsavanEncrypting.DecryptBase64StringToString(subs[7]), subs[8] =="true");
                    // A failed login does not return: the whole scanned text falls through to the
                    // URI handling below.
                    if (credentialAvailable)
                    {
                        await PopAsync();
                        return true;
                    }
                }
                
                // Candidates in order: the text as scanned, then its Tools.AddHttps and
                // Tools.AddHttp variants.
                var possibilities = new[]
                {
                    result, Tools.AddHttps(result), Tools.AddHttp(result)
                };

                Uri? resultUri = null;
                // Any stops at the first candidate that parses as an absolute URI, leaving
                // resultUri set to it; TryCreate yields null on failure, so when none parse the
                // scanner keeps reading.
                if (!possibilities.Any(s => Uri.TryCreate(s, UriKind.Absolute, out resultUri)) || resultUri is null)
                    return false;

                // Login by URI is tried first; only a URI it does not accept is handled by host
                // below.
                var canProcessResult = await AuthenticationManager.TryLogInByUri(resultUri);
                if (canProcessResult)
                {
                    await PopAsync();
                    return true;
                }

                // For the first host a toast asks for the second code and the break leads to
                // return false, so the scanner stays open. Every other host, the listed ones and
                // the default alike, closes the scanner and opens the URI in the browser.
                switch (resultUri.Host)
                {
                    case "app.portal.example":
                        await NotificationManager.ShowToast("Bitte scannen Sie den 2. Code");
                        break;
                    case "vendor.example" or "www.vendor.example" or "knowledge.example" or "www.knowledge.example":
                        await PopAsync();
                        await Browser.OpenAsync(resultUri);
                        return true;
                    default:
                        await PopAsync();
                        await Browser.OpenAsync(resultUri);
                        return true;
                }
            }
            catch (Exception e)
            {
                // Any exception shows its message. The 2-second delay runs while the caller's
                // processing flag is still set, so codes detected meanwhile are dropped before
                // false re-enables scanning.
                await Dispatcher.DispatchAsync(() => NotificationManager.ShowToast(e.Message));
                await Task.Delay(2000);
            }

            return false;
        }

        /// <summary>
        /// Shared by the QR-ID, driving-records and rating buttons when the customisation has the
        /// feature turned off.
        /// </summary>
        private void DisplayNotAvailableDialog()
        {
            ShowAlert("Nicht verfügbar",
                $"Ihre Fahrschule hat diese Funktion nicht freigegeben. Für weitere Informationen kontaktieren Sie Ihre Fahrschule.");
        }

        /// <summary>
        /// Opens the homepage inside the app, at a URL built by RensaZaEndpoints from the current
        /// credential.
        /// </summary>
        private async Task LoadRensaZaPage()
        {
            await PushAsync(() => new ExternalWebPage(new Uri(RensaZaEndpoints.HomepageWithLogin(AuthenticationManager.CurrentCredential))));
        }

        /// <summary>
        /// Used by StartClicked for credentials with ticket type "ced"; without a stored login
        /// token nothing happens.
        /// </summary>
        private async Task LoadCedPage()
        {
            var token = CtPreferences.LoginToken;
            if (string.IsNullOrEmpty(token))
                return;

            // The page shows busy only for as long as the browser call is awaited.
            IsPageBusy = true;
            // The token goes into the query string of the login URL, which opens in the browser,
            // not inside the app.
            var uri = new UriBuilder("https://webtraining.partner.example/auth/login")
            {
                Query = new Query
                {
                    ("token", token)
                }.ToString()
            };
            await Browser.OpenAsync(uri.Uri);
            IsPageBusy = false;
        }

        /// <summary>
        /// Left swipe acts like the start button; right swipe acts like back, which exits the app.
        /// Up, down and unknown directions are ignored.
        /// </summary>
        private void PageSwiped(object sender, SwipeEventArgs e)
        {
            switch (Tools.NorsavanDirection(e))
            {
                case Direction.Left:
                    StartClicked(null, null);
                    break;
                case Direction.Right:
                    OnBackButtonPressed();
                    break;
                case Direction.NotSet:
                case Direction.Up:
                case Direction.Down:
                default:
                    return;
            }
        }

        /// <summary>
        /// Runs on the dispatcher. Without a credential LogOff is called directly with no question;
        /// with one, only the "Ja" answer logs off.
        /// </summary>
        private void HeadlineLongPressing(object sender, LongPressEventArgs e)
        {
            Dispatcher.DispatchAsync(async () =>
            {
                var logOff = !AuthenticationManager.CredentialAvailable;
                if (!logOff)
                    logOff = await ShowAlert("Abmelden",
                        "Möchten Sie sich wirklich von RensaZa abmelden? Um sich wieder anzumelden benötigen Sie Ihre Anmeldedaten oder den QR-Code.",
                        "Ja", "Nein");

                if (logOff)
                    await AuthenticationManager.LogOff();
            });
        }

        /// <summary>
        /// Asks the platform service to exit the app and returns true to mark back as handled, so
        /// back never pops this page.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            DependencyService.Get<ICrossPlatform>().ExitApplication();
            return true;
        }

        /// <summary>
        /// async void, started by TrainingGroundsClicked through Task.Run, so alerts are dispatched
        /// to the UI thread. Steps: Bluetooth present, Bluetooth switched on, permissions, access
        /// query, then OpenGate; each failure shows an alert, logs and stops.
        /// </summary>
        private async void OpenTrainingGroundGate(long id)
        {
            if (!CrossBluetoothLE.Current.IsAvailable)
            {
                await Dispatcher.DispatchAsync(() => ShowAlert("Fehler", "Bluetooth auf diesem Gerät nicht verfügbar", "OK"));
                LogUtils.Log("Bluetooth nicht verfügbar.");
                return;
            }

            if (!DependencyService.Get<ICrossPlatform>().IsBluetoothEnabled())
            {
                await Dispatcher.DispatchAsync(() => ShowAlert("Kommunikationsfehler",
                    "Bitte Bluetooth aktivieren und die Berechtigung dafür erlauben.", "OK"));
                LogUtils.Log("Bluetooth nicht eingeschaltet.");
                return;
            }

            await Device.InvokeOnMainThreadAsync(async () =>
            {
                var permission = await Microsoft.Maui.ApplicationModel.Permissions.RequestAsync<Permissions.Bluetooth>();
                if (permission == PermissionStatus.Granted)
                    return true;
                return await Microsoft.Maui.ApplicationModel.Permissions.RequestAsync<Permissions.Bluetooth>() ==
                       PermissionStatus.Granted;
            });

            // A refused permission ends the attempt; RequestBluetoothPermission shows its own
            // alert only for disabled or restricted permission.
            var btPermission = await RequestBluetoothPermission();
            if (!btPermission)
            {
                return;
            }

            try
            {
                // Single quotes are doubled so the ticket stays one quoted string literal in the
                // command text; a null ticket gives empty quotes.
                var ticket = CtPreferences.Ticket?.Replace("'", "''");
                // The platform is inserted through its ToString, such as "Android" or "iOS".
                var cmd = $"exec GetUebungsplatzZutritt {id}, '{ticket}', {DeviceInfo.Platform}";
                // Only the first row is read; an empty result makes Rows[0] throw, which ends in
                // the catch below with the connection alert.
                var data = RemoteDbConn.ExecuteQuery(cmd).Rows[0].ItemArray;

                // A row with fewer than two columns is a refusal, and its first column, if
                // present, is the message shown.
                if (data == null || data.Length <= 1)
                {
                    var message = (data?.FirstOrDefault() ?? "Unbekannter Fehler").ToString();
                    await Dispatcher.DispatchAsync(() => ShowAlert("Öffnung abgelehnt", message!, "Ok"));
                    LogUtils.Log("Öffnung abgelehnt: " + message);
                    return;
                }

                // Otherwise column 0 is the serial number and column 1 the key code.
                await OpenGate(data[0]?.ToString(), data[1]?.ToString());
            }
            catch (Exception exception)
            {
                // Any failure, from the query or from opening, is reported as a connection problem
                // and the full exception is logged.
                await Dispatcher.DispatchAsync(() =>
                    ShowAlert("Fehler beim öffnen", "Internetverbindung überprüfen", "OK"));
                LogUtils.Log(
                    "Fehler Schrankenöffnung: Abfrage Berechtigung Schrankenöffnung nicht möglich oder fehlgeschlagen");
                LogUtils.Log(exception.ToString());
                IsPageBusy = false;
            }
        }

        /// <summary>
        /// Both values come from the access query. On iOS the serial is turned into a Bluetooth id
        /// by scanning for a device with that name; elsewhere it is used as is. The final toast
        /// says whether the key code was written to the gate.
        /// </summary>
        private async Task OpenGate(string? serialnumber, string? keycode)
        {
            if (serialnumber is null || keycode is null)
            {
                LogUtils.Log("Open Gate called with serialnumber or keycode being null");
                await Dispatcher.DispatchAsync(() => NotificationManager.ShowToast("Unerwarteter Fehler"));
                return;
            }

            // Shown first because each Gates scan can wait up to 10 seconds, so on iOS with two
            // scans this can take about 20 seconds.
            await Dispatcher.DispatchAsync(() => NotificationManager.ShowToast("Verbindung wird hergestellt"));
            
            var realSerialNumber = DeviceInfo.Platform == DevicePlatform.iOS
                ? await Gates.ScanForGuid(serialnumber)
                : serialnumber;
            
            // Short-circuit: no Bluetooth id means no connection attempt and the failure toast.
            var success = realSerialNumber is not null && await Gates.OpenGate(realSerialNumber, keycode);

            var toastMessage = success
                ? "Verbindung zur Schranke wurde erfolgreich aufgebaut. Schranke wird geöffnet"
                : "Schranke nicht erreichbar, verringern sie den Abstand zum Schranken und versuchen sie es erneut";

            await Dispatcher.DispatchAsync(() => NotificationManager.ShowToast(toastMessage));
        }

        /// <summary>
        /// Android 12 and later use the platform service's Bluetooth permission request. Older
        /// Android and other platforms check location-when-in-use permission instead.
        /// </summary>
        private async Task<bool> RequestBluetoothPermission()
        {
            // ReSharper disable once MergeIntoPattern
            if (DeviceInfo.Platform == DevicePlatform.Android && DeviceInfo.Version.Major >= 12)
            {
                return await DependencyService.Get<ICrossPlatform>().RequestBluetoothPermissions();
            }

            // Unknown, Denied or Limited triggers a request; a grant goes round again and the
            // fresh check returns true, anything else returns false. Disabled or Restricted cannot
            // be requested here, so the user is pointed to the app settings and false is returned.
            while (true)
            {
                var permissionStatus =
                    await Microsoft.Maui.ApplicationModel.Permissions.CheckStatusAsync<Permissions.LocationWhenInUse>();
                switch (permissionStatus)
                {
                    case PermissionStatus.Unknown:
                    case PermissionStatus.Denied:
                    case PermissionStatus.Limited:
                        if (await Dispatcher.DispatchAsync(() => Microsoft.Maui.ApplicationModel.Permissions
                                .RequestAsync<Permissions.LocationWhenInUse>()) != PermissionStatus.Granted)
                            return false;
                        continue;
                    case PermissionStatus.Disabled:
                    case PermissionStatus.Restricted:
                        await ShowAlert("Fehlende Berechtigungen",
                            $"RensaZa verfügt nicht über die erforderlichen Berechtigungen.\n" + (
                                DeviceInfo.Platform == DevicePlatform.iOS
                                    ? $"Bitte erteilen Sie die Berechtigung \"Standort\" in den App Einstellungen."
                                    : "Bitte erteilen Sie die Berechtigung \"Geräte in der Nähe\" und \"Standortberechtigungen\" in den App Einstellungen."), "OK");
                        return false;
                    case PermissionStatus.Granted:
                        return true;
                    default:
                        // Any status not listed throws to the caller.
                        throw new ArgumentOutOfRangeException();
                }
            }
        }

        /// <summary>
        /// An address that ValidHttpUrl accepts as an http(s) URL opens in the browser and returns;
        /// otherwise it goes to the maps app as a street in country "AT", labelled with
        /// friendlyName. Both paths log and toast on failure instead of throwing.
        /// </summary>
        private async Task LaunchLocation(string address, string friendlyName)
        {
            // Prefer browser over map
            var url = ValidHttpUrl(address);
            if (url is not null)
            {
                try
                {
                    await Browser.OpenAsync(url);
                }
                catch (Exception e)
                {
                    LogUtils.Log($"Error while opening browser for location: {e}");
                    await NotificationManager
                        .ShowToast("Fehler beim Öffnen des Browsers. Bitte kontaktieren Sie den Support");
                }

                return;
            }

            try
            {
                // NavigationMode.None shows the place without starting navigation.
                var options = new MapLaunchOptions { Name = friendlyName, NavigationMode = NavigationMode.None };
                await Map.OpenAsync(new Placemark { CountryCode = "AT", Thoroughfare = address, },
                    options);
            }
            catch (Exception e)
            {
                LogUtils.Log($"Error while opening maps app: {e}");
                await NotificationManager.ShowToast(
                    "Fehler beim Öffnen der Karten App. itte kontaktieren Sie den Support");
            }
        }

        /// <summary>
        /// Returns default (null for reference types) for no entries or a cancelled or unknown
        /// choice. With one entry its value comes back without a dialog; with more, the keys are
        /// offered and the chosen key's value is returned. The cancel text "Abbrechen" yields
        /// default unless a key has the same text.
        /// </summary>
        private async Task<T?> DropDown<T>(string title, IReadOnlyDictionary<string, T> possibilities)
        {
            switch (possibilities.Count)
            {
                case 0:
                    return default;
                case 1:
                    var kv = possibilities.First();
                    return kv.Value;
                default:
                    var answer = await DisplayActionSheet(title, "Abbrechen", null, possibilities.Keys.ToArray());
                    return answer is not null && possibilities.ContainsKey(answer) ? possibilities[answer] : default;
            }
        }

        /// <summary>
        /// List variant: displayName turns each item into its sheet label, and the chosen label is
        /// mapped back to its item by position; zero, one and cancel behave as above.
        /// </summary>
        private async Task<T?> DropDown<T>(string title, IReadOnlyList<T> possibilities, Func<T, string> displayName)
        {
            switch (possibilities.Count)
            {
                case 0:
                    return default;
                case 1:
                    return possibilities[0];
                default:
                    var answers = possibilities.Select(displayName).ToArray();
                    var answer = await DisplayActionSheet(title, "Abbrechen", null, answers);
                    return answer is not null && answers.Contains(answer) ? possibilities[answers.IndexOf(answer)] : default;
            }
        }

        private static Uri? ValidHttpUrl(string s)
        {
            if (!HttpUrlRegex().IsMatch(s))
                s = $"https://{s}";
            
            if (!Uri.TryCreate(s, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
                return null;

            return uri;
        }

        /// <summary>
        /// The contact buttons below share one pattern: read a collection from the current
        /// customisation, toast when it is null or empty, pick through DropDown, then hand the
        /// choice to another app inside try/catch. The two-argument DropDown call takes
        /// dictionaries, whose keys are shown and whose values are used.
        /// </summary>
        private async void MessageNumberClicked(object? sender, EventArgs e)
        {
            var possibilities = AuthenticationManager.CurrentCustomisation.MessageNumber;
            if (possibilities == null || possibilities.Count <= 0)
            {
                await NotificationManager.ShowToast("Keine Telefonnummer für SMS hinterlegt");
                return;
            }

            var selection = await DropDown("Standort auswählen", possibilities);
            if (selection is null)
                return;
            
            try
            {
                // The chosen value becomes an "sms:" URI, so the messages app opens with it as
                // recipient.
                await Launcher.OpenAsync($"sms:{selection}");
            }
            catch (Exception exception)
            {
                LogUtils.Log($"Error while opening messages app: {exception}");
                await NotificationManager.ShowToast("Fehler beim Öffnen der Nachrichten App. Bitte kontaktieren Sie den Support");
            }
        }

        private async void FacebookClicked(object? sender, EventArgs e)
        {
            var possibilities = AuthenticationManager.CurrentCustomisation.Facebook;
            if (possibilities == null || possibilities.Count <= 0)
            {
                await NotificationManager.ShowToast("Keine Facebook Seite hinterlegt");
                return;
            }

            var selection = await DropDown("Profil auswählen", possibilities);
            if (selection is null)
                return;

            try
            {
                // The chosen value is opened as a URL in the browser.
                await Browser.OpenAsync(selection);
            }
            catch (Exception exception)
            {
                LogUtils.Log($"Error while opening browser for facebook: {exception}");
                await NotificationManager.ShowToast("Fehler beim Öffnen des Browsers. Bitte kontaktieren Sie den Support");
            }
        }

        /// <summary>
        /// Inaccessible grounds only show their location; accessible ones offer showing the
        /// location or opening the gate. Cancelling the action sheet does nothing.
        /// </summary>
        private async void TrainingGroundsClicked(object? sender, EventArgs e)
        {
            var possibilities = AuthenticationManager.CurrentCustomisation.TrainingGrounds.ToList();
            if (possibilities == null || possibilities.Count <= 0)
            {
                await NotificationManager.ShowToast("Keine Adresse für einen Übungsplatz hinterlegt");
                return;
            }

            // Grounds come as a list, so each label comes from DisplayName.
            var selection = await DropDown("Übungsplatz auswählen", possibilities, ground => ground.DisplayName);
            if (selection is null)
                return;

            if (!selection.Accessible)
            {
                await LaunchLocation(selection.Address, "Übungsplatz");
                return;
            }

            var option = await DisplayActionSheet("Aktion auswählen", "Abbrechen", null,
                "Standort anzeigen", "Schranke öffnen");

            switch (option)
            {
                case "Standort anzeigen":
                    await LaunchLocation(selection.Address, "Übungsplatz");
                    break;
                case "Schranke öffnen":
                    // Gate opening is started on a thread-pool thread, with the ground's Id as the
                    // access query's parameter.
                    await Task.Run(() => OpenTrainingGroundGate(selection.Id));
                    break;
            }
        }
        
        private async void InstagramClicked(object? sender, EventArgs e)
        {
            var possibilities = AuthenticationManager.CurrentCustomisation.Instagram;
            if (possibilities == null || possibilities.Count <= 0)
            {
                await NotificationManager.ShowToast("Keine Instagram Seite hinterlegt");
                return;
            }

            var selection = await DropDown("Profil auswählen", possibilities);
            if (selection is null)
                return;

            try
            {
                await Browser.OpenAsync(selection);
            }
            catch (Exception exception)
            {
                LogUtils.Log($"Error while opening external browser for instagram: {exception}");
                await NotificationManager.ShowToast("Fehler beim Öffnen des Browsers. Bitte kontaktieren Sie den Support");
            }
        }

        private async void PhoneNumberClicked(object? sender, EventArgs e)
        {
            var possibilities = AuthenticationManager.CurrentCustomisation.PhoneNumber;
            if (possibilities == null || possibilities.Count <= 0)
            {
                await NotificationManager.ShowToast("Keine Telefonnummer hinterlegt");
                return;
            }

            var selection = await DropDown("Standort auswählen", possibilities);
            if (selection is null)
                return;

            try
            {
                // PhoneDialer.Open is synchronous, so errors such as an unsupported device are
                // caught here directly.
                PhoneDialer.Open(selection);
            }
            catch (Exception exception)
            {
                LogUtils.Log($"Error while opening phone dialer: {exception}");
                await NotificationManager.ShowToast("Fehler beim Öffnen des Telefon Dialers. Bitte kontaktieren Sie den Support");
            }
        }

        private async void AddressClicked(object? sender, EventArgs e)
        {
            var possibilities = AuthenticationManager.CurrentCustomisation.Address;
            if (possibilities == null || possibilities.Count <= 0)
            {
                await NotificationManager.ShowToast("Keine Adresse hinterlegt");
                return;
            }

            var selection = await DropDown("Standort auswählen", possibilities);
            if (selection is null)
                return;

            // The chosen value goes through LaunchLocation, so it may open as a web page or in
            // maps.
            await LaunchLocation(selection, "Standort");
        }
        
        private async void EmailClicked(object? sender, EventArgs e)
        {
            var possibilities = AuthenticationManager.CurrentCustomisation.Email;
            if (possibilities == null || possibilities.Count <= 0)
            {
                await NotificationManager.ShowToast("Keine E-Mail Adresse hinterlegt");
                return;
            }

            var selection = await DropDown("E-Mail Adresse auswählen", possibilities);
            if (selection is null)
                return;

            try
            {
                // A "mailto:" URI opens the mail app with the chosen address as recipient.
                await Launcher.OpenAsync($"mailto:{selection}");
            }
            catch (Exception exception)
            {
                LogUtils.Log($"Error while opening mail app: {exception}");
                await NotificationManager.ShowToast("Fehler beim Öffnen der Mail App. Bitte kontaktieren Sie den Support");
            }
        }
        
        private async void HomepageClicked(object? sender, EventArgs e)
        {
            var possibilities = AuthenticationManager.CurrentCustomisation.Homepage;
            if (possibilities == null || possibilities.Count <= 0)
            {
                await NotificationManager.ShowToast("Keine Homepage hinterlegt");
                return;
            }

            var selection = await DropDown("Website auswählen", possibilities);
            if (selection is null)
                return;

            try
            {
                await Browser.OpenAsync(selection);
            }
            catch (Exception exception)
            {
                LogUtils.Log($"Error while opening external browser for homepage: {exception}");
                await NotificationManager.ShowToast("Fehler beim Öffnen des Browsers. Bitte kontaktieren Sie den Support");
            }
        }

        /// <summary>
        /// Does nothing without a credential; with one, the customisation decides between the page
        /// and the not-available dialog, as in DrivingRecordsClicked and RatingClicked.
        /// </summary>
        private async void QrIdClicked(object? sender, EventArgs e)
        {
            if (!AuthenticationManager.CredentialAvailable)
                return;
            if (!AuthenticationManager.CurrentCustomisation.QrIdEnabled)
            {
                DisplayNotAvailableDialog();
                return;
            }

            await PushAsync(() => new QrIdPage());
        }

        private async void DrivingRecordsClicked(object? sender, EventArgs e)
        {
            if (!AuthenticationManager.CredentialAvailable)
                return;

            if (!AuthenticationManager.CurrentCustomisation.DrivingRecordsEnabled)
            {
                DisplayNotAvailableDialog();
                return;
            }

            await PushAsync(() => new DrivingRecordsPage());
        }

        private async void RatingClicked(object? sender, EventArgs e)
        {
            // The keys are the options shown; the chosen value string is what FeedbackPopup
            // receives.
            var possibilities = new Dictionary<string, string>
            {
                { "Letzter Fahrlektion", "10/Feedback zu letzter Fahrlektion" },
                { "Letztem Vortrag", "20/Feedback zu letztem Vortrag" },
                { "Fahrschule allgemein", "30/Feedback Fahrschule allgemein" }
            };

            if (!AuthenticationManager.CredentialAvailable)
                return;

            if (!AuthenticationManager.CurrentCustomisation.FeedbackEnabled)
            {
                DisplayNotAvailableDialog();
                return;
            }

            var selection = await DropDown("Feedback zu", possibilities);
            if (selection is null)
                return;
            
            this.ShowPopup(new FeedbackPopup(this, selection));
        }

        /// <summary>
        /// The credential is read once and handed to the new page; without one nothing opens.
        /// </summary>
        private async void TrainingClicked(object? sender, EventArgs e)
        {
            var credential = AuthenticationManager.CurrentCredential;
            if (credential is null)
                return;

            await PushAsync(() => new TrainingPage(credential));
        }

        /// <summary>
        /// A tap only toggles the contact details; InfoLongPressing opens InfoPage instead.
        /// </summary>
        private void InfoClicked(object? sender, EventArgs eventArgs)
        {
            ContactDetailsVisible = !ContactDetailsVisible;
        }

        private async void InfoLongPressing(object? sender, LongPressEventArgs e)
        {
            await PushAsync(() => new InfoPage());
        }
    }
}
