/*
 * Closes on a right swipe or headline click by popping navigation, and re-raises barcode
 * detections from the page's internal handler through its public BarcodesDetected event.
 */
using RensaZa.Utils;
using System;
using ZXing.Net.Maui;
using static RensaZa.Utils.Tools;

namespace RensaZa.Pages;

public partial class NorsavanScannerPage : RensaZa.Pages.PageBase
{
	public NorsavanScannerPage()
	{
		InitializeComponent();
    }

    public event EventHandler<BarcodeDetectionEventArgs> BarcodesDetected;

    private async void PageSwiped(object sender, MR.Gestures.SwipeEventArgs e)
    {
        switch (e.NorsavanDirection())
        {
            case MR.Gestures.Direction.Right:
                await PopAsync();
                break;
            default:
                break;
        }
    }
    private async void HeadlineClicked(object sender, EventArgs e)
    {
        await PopAsync();
    }

    private void InternalBarcodesDetected(object sender, BarcodeDetectionEventArgs e)
    {
        // Passes the original sender and arguments through unchanged; with no subscribers, the
        // detection is dropped.
        BarcodesDetected?.Invoke(sender, e);

    }
}
