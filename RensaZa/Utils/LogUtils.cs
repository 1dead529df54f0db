using System.Diagnostics;
using System.Net.Http.Json;
using RensaZa.Utils.Api;

namespace RensaZa.Utils;

/// <summary>
/// The app's log file in its data folder, written from any thread, and its upload for support.
/// </summary>
public static class LogUtils
{
    private static readonly object FileLock = new();

    public static string LogFile => Path.Combine(FileSystem.AppDataDirectory, "rensaza.log");

    public static void Log(string message)
    {
        var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{Environment.CurrentManagedThreadId}] {message}";
        Debug.WriteLine(line);
        try
        {
            lock (FileLock)
                File.AppendAllText(LogFile, line + Environment.NewLine);
        }
        catch (Exception e)
        {
            Debug.WriteLine($"Log file not writable: {e.Message}");
        }
    }

    /// <summary>
    /// Uploads the log file with the app's preferences. Unless silent, the user gets a toast with
    /// the result; with clearLog the uploaded log starts anew.
    /// </summary>
    public static async Task<bool> TryUploadAppData(bool silent, bool clearLog)
    {
        try
        {
            string log;
            lock (FileLock)
                log = File.Exists(LogFile) ? File.ReadAllText(LogFile) : "";

            using var client = new HttpClient();
            var response = await client.PostAsJsonAsync(RensaZaEndpoints.AppDataUpload, new
            {
                Ticket = CtPreferences.Instance.Ticket,
                Device = $"{DeviceInfo.Manufacturer} {DeviceInfo.Model} {DeviceInfo.Platform} {DeviceInfo.VersionString}",
                AppVersion = AppInfo.VersionString,
                Log = log,
                Preferences = CtPreferences.Dump()
            });
            response.EnsureSuccessStatusCode();

            if (clearLog)
                lock (FileLock)
                    File.WriteAllText(LogFile, "");
            if (!silent)
                await NotificationManager.ShowToast("Log File hochgeladen");
            return true;
        }
        catch (Exception e)
        {
            Log($"Upload of the app data failed: {e}");
            if (!silent)
                await NotificationManager.ShowToast("Log File konnte nicht hochgeladen werden");
            return false;
        }
    }
}
