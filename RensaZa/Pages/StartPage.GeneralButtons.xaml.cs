using RensaZa.Utils;

using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.Communication;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Platform;

using System.Text.RegularExpressions;

using ZXing.Net.Maui;
using ZXing.Net.Maui.Controls;

namespace RensaZa.Pages;

/// <summary>
/// Eine Seite, die die Startseite für die CT ONLINE-App darstellt.
/// Dies ist der Hauptzugangspunkt für die Benutzeroberfläche der App und enthält Navigation
/// zu Schlüsselfunktionen wie Scannen, Starten und Registrieren.
/// </summary>
public partial class StartPage
{
    /// <summary>
    /// Event-Handler für das Klicken auf eine Schaltfläche, der eine Seite zum Scannen
    /// von Barcodes oder QR-Codes lädt.
    /// </summary>
    /// <param name="sender">Der Sender des Ereignisses.</param>
    /// <param name="eventArgs">Ereignisargumente im Zusammenhang mit dem Klick.</param>

    private async void ScanClicked(object sender, EventArgs eventArgs)
    {
        var status = await Permissions.CheckStatusAsync<Permissions.Camera>();
        if (status != PermissionStatus.Granted)
        {
            // Asked only when not already granted. Any answer other than granted stops here
            // without opening the scanner.
            status = await Permissions.RequestAsync<Permissions.Camera>();

            if (status != PermissionStatus.Granted)
            {
                await NotificationManager.ShowToast(
                    "Berechtigung für Kamera erforderlich. Bitte erteilen Sie diese Berechtigung in den Einstellungen.");
                return;
            }
        }

        await PushAsync(() =>
        {
            var page = new NorsavanScannerPage();
            // Created inside the factory, so each scanner page starts with its own cleared flag.
            var isProcessing = false;

            page.BarcodesDetected += (_, e) =>
            {
                Task.Run(async () =>
                {
                    // Detections keep arriving while a result is being checked, and the flag skips
                    // them until the check finishes. Checked and set as one step.
                    lock (page)
                    {
                        if (isProcessing) return;

                        isProcessing = true; // Setze Flag auf true
                    }
                    // Only the first result of a detection is read. A true result leaves the flag
                    // set, so this page ignores every later detection, while false clears it to
                    // accept the next code.
                    if (await OnScanResult(e.Results[0].Value))
                        return;
                    isProcessing = false; // Setze Flag nach Verarbeitung zurück
                });
            };

            return page;
        });
    }

    private async void StartClicked(object sender = null, EventArgs eventArgs = null)
    {
        // With no signed-in credential the comparison is false, so the RensaZa page opens.
        if (AuthenticationManager.CurrentCredential?.TicketType == "ced")
        {
            await LoadCedPage();
        }
        else
        {
            await LoadRensaZaPage();
        }
    }


    /// <summary>
    /// Event-Handler  für das Klicken auf eine Schaltfläche, der die Nachrichtenseite lädt.
    /// </summary>
    /// <param name="sender">Der Sender des Ereignisses.</param>
    /// <param name="eventArgs">Ereignisargumente im Zusammenhang mit dem Klick.</param>
    private async void MessagesClicked(object sender, EventArgs eventArgs)
    {
        var credentials = AuthenticationManager.CurrentCredential;

        // Without a signed-in user the button does nothing.
        if (credentials == null) return;

        await PushAsync(() => new MessagesPage(credentials));
    }

    [GeneratedRegex("^https?:\\/\\/", RegexOptions.IgnoreCase, "en-AT")]
    private static partial Regex HttpUrlRegex();
}
