// Stand-in for ZXing.Net.MAUI.Controls (not served): a camera view that reports detected codes.
namespace ZXing.Net.Maui
{
    public enum CameraLocation { Rear, Front }

    public class BarcodeResult
    {
        public BarcodeResult(string value) => Value = value;
        public string Value { get; }
    }

    public class BarcodeDetectionEventArgs : EventArgs
    {
        public BarcodeDetectionEventArgs(BarcodeResult[] results) => Results = results;
        public BarcodeResult[] Results { get; }
    }
}

namespace ZXing.Net.Maui.Controls
{
    public class CameraBarcodeReaderView : View
    {
        public CameraLocation CameraLocation { get; set; }
        public bool IsTorchOn { get; set; }

        public event EventHandler<BarcodeDetectionEventArgs>? BarcodesDetected;

        /// <summary>The camera saw these codes; raised off the UI thread as the camera does.</summary>
        public Task Detect(params string[] values) =>
            Task.Run(() => BarcodesDetected?.Invoke(this, new BarcodeDetectionEventArgs(values.Select(v => new BarcodeResult(v)).ToArray())));
    }
}
