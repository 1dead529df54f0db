// Stand-in for the phone: the training-ground gates in range are those of the Backend's seed.
using System.Text.Json;

namespace RensaZa.Device;

public static class Seed
{
    /// <summary>The gates (serial number, key code) of stubs/Backend/seed.json, found from this program's folder up.</summary>
    public static IEnumerable<(string Serial, string Keycode)> Gates()
    {
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
        {
            var file = Path.Combine(dir.FullName, "stubs", "Backend", "seed.json");
            if (!File.Exists(file)) continue;
            using var seed = JsonDocument.Parse(File.ReadAllText(file));
            return seed.RootElement.GetProperty("trainingGrounds").EnumerateArray()
                .Where(g => g.TryGetProperty("gateSerial", out _))
                .Select(g => (g.GetProperty("gateSerial").GetString()!, g.GetProperty("gateKeycode").GetString()!))
                .ToList();
        }
        return [];
    }
}
