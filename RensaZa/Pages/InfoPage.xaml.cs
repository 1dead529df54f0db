/*
 * An information page showing the app version, sync state, database status and four permission
 * flags, with actions to go back, open a remote-support app's store page, upload the error log,
 * start a sync, open the app settings and simulate a crash. The four Permission* bindable
 * properties start false and are filled in by ConcurrentInitialization, which the constructor
 * queues on the dispatcher. The static Func members turn those bools into German status text and
 * green or red colors. The _errorLogUploadTask field allows only one log upload to run at a time.
 */
using System;
using System.Threading.Tasks;
using RensaZa.Database;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;
using MR.Gestures;
using Plugin.BLE;
using SwipeEventArgs = MR.Gestures.SwipeEventArgs;
using RensaZa.Utils;
using RensaZa.Utils.DependencyService;

namespace RensaZa.Pages;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class InfoPage : PageBase
{
    
    /// <summary>
    /// These properties are one-way bindable, so any XAML binding to them updates when
    /// ConcurrentInitialization assigns a value through the CLR setters below.
    /// </summary>
    public static readonly BindableProperty PermissionLocationWhenInUseProperty =
        BindableProperty.Create("PermissionLocationWhenInUse",
            typeof(bool),
            typeof(bool),
            false,
            BindingMode.OneWay);

    public static readonly BindableProperty PermissionLocationAlwaysProperty =
        BindableProperty.Create("PermissionLocationAlways",
            typeof(bool),
            typeof(bool),
            false,
            BindingMode.OneWay);

    public static readonly BindableProperty PermissionBluetoothProperty =
        BindableProperty.Create("PermissionBluetooth",
            typeof(bool),
            typeof(bool),
            false,
            BindingMode.OneWay);
        
    public static readonly BindableProperty PermissionCameraProperty =
        BindableProperty.Create("PermissionCamera",
            typeof(bool),
            typeof(bool),
            false,
            BindingMode.OneWay);

    /// <summary>
    /// Null until the first upload; ErrorLogClicked inspects it to refuse a second upload while one
    /// is still running.
    /// </summary>
    private Task _errorLogUploadTask = null;

    public InfoPage()
    {
        InitializeComponent();
        // Queued on the UI thread, where the bound properties are set, so page construction
        // doesn't wait for the permission checks. Each Permission* property stays at its default
        // false until its own check finishes, so its label reads "nicht erteilt" until then.
        Dispatcher.Dispatch(ConcurrentInitialization);
    }

    public SyncClass SyncClass => SyncClass.Inst;

    public string Version => VersionTracking.CurrentVersion;

    public bool PermissionLocationWhenInUse
    {
        get => (bool) GetValue(PermissionLocationWhenInUseProperty);
        set => SetValue(PermissionLocationWhenInUseProperty, value);
    }

    public bool PermissionLocationAlways
    {
        get => (bool) GetValue(PermissionLocationAlwaysProperty);
        set => SetValue(PermissionLocationAlwaysProperty, value);
    }

    public bool PermissionBluetooth
    {
        get => (bool) GetValue(PermissionBluetoothProperty);
        set => SetValue(PermissionBluetoothProperty, value);
    }

    public bool PermissionCamera
    {
        get => (bool) GetValue(PermissionCameraProperty);
        set => SetValue(PermissionCameraProperty, value);
    }

    /// <summary>
    /// Each converter maps a bool to its display form, e.g. true gives "OK", "erteilt" or green,
    /// and false gives "Fehlerhaft", "nicht erteilt" or red.
    /// </summary>
    public static Func<bool, string> GetDatabaseStateText => b => b ? "OK" : "Fehlerhaft";

    public static Func<bool, string> GetPermissionStateText => b => b ? "erteilt" : "nicht erteilt";

    public static Func<bool, Color> GetStateColor => b => b ? Colors.Green : Colors.Red;

    /// <summary>
    /// base.OnAppearing runs synchronously, so IsBusy is true only while that call runs.
    /// </summary>
    protected override void OnAppearing()
    {
        IsBusy = true;
        base.OnAppearing();
        IsBusy = false;
    }

    private void HeaderClicked(object sender, EventArgs eventArgs)
    {
        PopAsync();
    }

    /// <summary>
    /// Only a swipe that Tools.NorsavanDirection reports as Right closes the page; swipes in other
    /// directions are ignored.
    /// </summary>
    private void AbsoluteLayout_Swiped(object sender, SwipeEventArgs e)
    {
        if (Tools.NorsavanDirection(e) == MR.Gestures.Direction.Right)
        {
            PopAsync();
        }
    }
    
    private void FernwartungClicked(object sender, EventArgs e)
    {
        // Android opens the Play Store listing, and every other platform gets the itms-apps URI
        // for the App Store.
        Launcher.OpenAsync(new Uri(DeviceInfo.Platform == DevicePlatform.Android 
            ? "https://play.google.com/store/apps/details?id=com.teamviewer.quicksupport.market"
            : "itms-apps://itunes.apple.com/app/id661649585"));
    }
    
    private void ErrorLogClicked(object sender, EventArgs e)
    {
        // Matches only when a task exists and has not finished. A null field, or a task that has
        // completed or faulted, falls through to the else branch and starts a new upload.
        if (_errorLogUploadTask is {IsCompleted: false})
        {
            NotificationManager.ShowToast("Log File wird bereits hochgeladen");
        }
        else
        {
            // Task.Run keeps the upload off the UI thread, and the stored task is what the check
            // above tests on the next click.
            _errorLogUploadTask = Task.Run(async () => await LogUtils.TryUploadAppData(false, false));
        }
    }

    private void SyncClicked(object sender, EventArgs e)
    {
        // SyncClass resolves to the shared SyncClass.Inst, so this starts a sync on the same
        // instance the page binds to.
        SyncClass.Sync(false);
    }
    
    /// <summary>
    /// The checks run one after another, and each property is set as soon as its own await
    /// finishes, so the labels update one at a time.
    /// </summary>
    private async void ConcurrentInitialization()
    {
        //check permissions
        var p = await Permissions.CheckStatusAsync<Permissions.LocationWhenInUse>();
        PermissionLocationWhenInUse = p == PermissionStatus.Granted;
        
        p = await Permissions.CheckStatusAsync<Permissions.LocationAlways>();
        PermissionLocationAlways = p == PermissionStatus.Granted;

        // On Android the value comes from ICrossPlatform.RequestBluetoothPermissions. On other
        // platforms it only reflects whether the Bluetooth LE adapter is switched on, not a
        // permission status.
        PermissionBluetooth = DeviceInfo.Platform == DevicePlatform.Android
            ? await DependencyService.Get<ICrossPlatform>().RequestBluetoothPermissions()
            : CrossBluetoothLE.Current.State == Plugin.BLE.Abstractions.Contracts.BluetoothState.On;
        
        p = await Permissions.CheckStatusAsync<Permissions.Camera>();
        PermissionCamera = p == PermissionStatus.Granted;
    }

    private void ManagePermission(object sender, EventArgs e)
    {
        // The permission flags are checked only once, when the page is constructed, so changes
        // made in the settings are not shown on this page after returning.
        DependencyService.Get<ICrossPlatform>().OpenAppSettings();
    }

    private async void CrashButton_OnClicked(object? sender, EventArgs e)
    {
        if (await ShowAlert("Absturz simulieren", "Möchten Sie einen simulierten Absturz auslösen? Wenn Sie auf 'Ja' klicken, wird sich die App schließen und sie müssen sie neu starten.", "Ja", "Nein"))
        {
            // Thrown only when the user chooses "Ja". The exception leaves the async void handler
            // unhandled, which ends the app as the dialog warns.
            throw new Exception("Simulated crash: User requested crash.");
        }
    }
}
