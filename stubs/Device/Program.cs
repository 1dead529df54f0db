// Stand-in for the phone: runs the app and lets a user (or a script on stdin) touch it.
//   dotnet run --project stubs/Device [-- --data DIR] [--referrer LINK]
// The data folder (default $RENSAZA_DEVICE_DIR or ~/.rensaza-device) keeps the app's files,
// preferences and databases between runs; a referrer link is handed over on the app's first start.
using RensaZa.Device;

string? Option(string name) => Array.IndexOf(args, name) is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : null;

var dataDirectory = Option("--data") ?? Environment.GetEnvironmentVariable("RENSAZA_DEVICE_DIR")
    ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".rensaza-device");
var phone = Handset.Start(dataDirectory, Option("--referrer"), Seed.Gates());
Console.WriteLine(phone.Screen());

while (Console.ReadLine() is { } line)
{
    if (line.Trim() == "quit") break;
    Console.WriteLine($"> {line}");
    Console.WriteLine(phone.Do(line));
    if (phone.CrashedWith is { } crash)
    {
        Console.WriteLine("Die App wurde beendet: " + crash);
        Environment.Exit(1);
    }
}
