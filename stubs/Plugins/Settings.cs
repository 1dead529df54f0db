// Stand-in for Plugin.Settings (not served): settings kept in MAUI Preferences.
namespace Plugin.Settings.Abstractions
{
    public interface ISettings
    {
        string GetValueOrDefault(string key, string defaultValue, string? fileName = null);
        long GetValueOrDefault(string key, long defaultValue, string? fileName = null);
        bool GetValueOrDefault(string key, bool defaultValue, string? fileName = null);
        bool AddOrUpdateValue(string key, string? value, string? fileName = null);
        bool AddOrUpdateValue(string key, long value, string? fileName = null);
        bool AddOrUpdateValue(string key, bool value, string? fileName = null);
    }
}

namespace Plugin.Settings
{
    using Plugin.Settings.Abstractions;

    public static class CrossSettings
    {
        public static ISettings Current { get; } = new PreferencesSettings();
    }

    internal class PreferencesSettings : ISettings
    {
        public string GetValueOrDefault(string key, string defaultValue, string? fileName = null) => Preferences.Default.Get(key, defaultValue, fileName);
        public long GetValueOrDefault(string key, long defaultValue, string? fileName = null) => Preferences.Default.Get(key, defaultValue, fileName);
        public bool GetValueOrDefault(string key, bool defaultValue, string? fileName = null) => Preferences.Default.Get(key, defaultValue, fileName);

        public bool AddOrUpdateValue(string key, string? value, string? fileName = null)
        {
            if (value is null) Preferences.Default.Remove(key, fileName);
            else Preferences.Default.Set(key, value, fileName);
            return true;
        }

        public bool AddOrUpdateValue(string key, long value, string? fileName = null) { Preferences.Default.Set(key, value, fileName); return true; }
        public bool AddOrUpdateValue(string key, bool value, string? fileName = null) { Preferences.Default.Set(key, value, fileName); return true; }
    }
}
