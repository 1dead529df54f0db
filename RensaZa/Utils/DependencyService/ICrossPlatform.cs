namespace RensaZa.Utils.DependencyService;

/// <summary>
/// Platform services of the app; each platform head registers its implementation with the MAUI
/// DependencyService.
/// </summary>
public interface ICrossPlatform
{
    /// <summary>Reads the store's install referrer on the first start and signs in with the link it carries.</summary>
    void ConnectToInstallReferrerClient();

    void ApplySafeAreaPaddingEffect(View layout, bool apply);

    Task<string> ShowAlert3(string title, string message, string firstButton, string secondButton, string cancel);

    /// <summary>Sends the app to the background, as the home button does.</summary>
    void ExitApplication();

    bool IsBluetoothEnabled();

    Task<bool> RequestBluetoothPermissions();

    Task RequestLocationPermissions();

    void OpenAppSettings();

    /// <summary>The folder that holds the app's databases.</summary>
    string GetFilesPath();
}
