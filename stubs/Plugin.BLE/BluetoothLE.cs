// Stand-in for Plugin.BLE 3.0 (not served): scanning for, connecting to and writing to BLE peripherals.
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;

namespace Plugin.BLE
{
    public static class CrossBluetoothLE
    {
        public static IBluetoothLE Current { get; } = new BluetoothLE();
    }

    /// <summary>The phone's radio; the device program sets its state and the peripherals in range.</summary>
    public class BluetoothLE : IBluetoothLE
    {
        public BluetoothState State { get; set; } = BluetoothState.On;
        public bool IsAvailable => State != BluetoothState.Unavailable;
        public bool IsOn => State == BluetoothState.On;
        public IAdapter Adapter => RadioAdapter;
        public Adapter RadioAdapter { get; } = new();
    }

    public class Adapter : IAdapter
    {
        private readonly List<IDevice> _inRange = new();
        private readonly List<IDevice> _connected = new();

        public int ScanTimeout { get; set; } = 5000;
        public event EventHandler<DeviceEventArgs>? DeviceDiscovered;

        /// <summary>Puts a peripheral in or out of the radio's range.</summary>
        public void SetInRange(IDevice device, bool inRange)
        {
            lock (_inRange)
                if (inRange) _inRange.Add(device); else _inRange.Remove(device);
        }

        private static bool RadioOn => CrossBluetoothLE.Current.IsOn;

        /// <summary>
        /// Reports the in-range peripherals once each, 50 ms apart, then returns; ScanTimeout is
        /// not used, unlike Plugin.BLE, which keeps scanning until the timeout or a stop.
        /// </summary>
        public async Task StartScanningForDevicesAsync(Func<IDevice, bool>? deviceFilter = null, CancellationToken cancellationToken = default)
        {
            if (!RadioOn) throw new InvalidOperationException("Bluetooth is off");
            List<IDevice> found;
            lock (_inRange) found = _inRange.Where(d => deviceFilter?.Invoke(d) ?? true).ToList();
            foreach (var device in found)
            {
                await Task.Delay(50, cancellationToken);
                DeviceDiscovered?.Invoke(this, new DeviceEventArgs(device));
            }
        }

        /// <summary>
        /// Does nothing; a scan in progress still runs to its end unless its token is cancelled.
        /// </summary>
        public Task StopScanningForDevicesAsync() => Task.CompletedTask;

        /// <summary>
        /// Fails with InvalidOperationException rather than Plugin.BLE's DeviceConnectionException,
        /// completes at once and ignores the token.
        /// </summary>
        public Task ConnectToDeviceAsync(IDevice device, CancellationToken cancellationToken = default)
        {
            bool reachable;
            lock (_inRange) reachable = RadioOn && _inRange.Contains(device);
            if (!reachable) throw new InvalidOperationException($"Device {device.Name} not reachable");
            lock (_connected) _connected.Add(device);
            return Task.CompletedTask;
        }

        public Task DisconnectDeviceAsync(IDevice device)
        {
            lock (_connected) _connected.Remove(device);
            return Task.CompletedTask;
        }

        public bool IsConnected(IDevice device)
        {
            lock (_connected) return _connected.Contains(device);
        }
    }
}

namespace Plugin.BLE.Abstractions.Contracts
{
    public enum BluetoothState { Unknown, Unavailable, Unauthorized, TurningOn, On, TurningOff, Off }

    public interface IBluetoothLE
    {
        BluetoothState State { get; }
        bool IsAvailable { get; }
        bool IsOn { get; }
        IAdapter Adapter { get; }
    }

    public interface IAdapter
    {
        int ScanTimeout { get; set; }
        event EventHandler<DeviceEventArgs> DeviceDiscovered;
        Task StartScanningForDevicesAsync(Func<IDevice, bool>? deviceFilter = null, CancellationToken cancellationToken = default);
        Task StopScanningForDevicesAsync();
        Task ConnectToDeviceAsync(IDevice device, CancellationToken cancellationToken = default);
        Task DisconnectDeviceAsync(IDevice device);
    }

    public interface IDevice
    {
        Guid Id { get; }
        string Name { get; }
        Task<IService?> GetServiceAsync(Guid id, CancellationToken cancellationToken = default);
    }

    public interface IService
    {
        Guid Id { get; }
        Task<ICharacteristic?> GetCharacteristicAsync(Guid id);
    }

    public interface ICharacteristic
    {
        Guid Id { get; }
        /// <summary>True when the peripheral accepted the value.</summary>
        Task<bool> WriteAsync(byte[] data, CancellationToken cancellationToken = default);
    }
}

namespace Plugin.BLE.Abstractions.EventArgs
{
    using Plugin.BLE.Abstractions.Contracts;

    public class DeviceEventArgs : System.EventArgs
    {
        public DeviceEventArgs(IDevice device) => Device = device;
        public IDevice Device { get; }
    }
}
