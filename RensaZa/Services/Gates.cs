using System.Text;
using Plugin.BLE;
using Plugin.BLE.Abstractions.Contracts;
using RensaZa.Utils;

namespace RensaZa.Services;

/// <summary>
/// Training-ground gates: Bluetooth LE peripherals that open when their key code is written to
/// the gate service's key characteristic.
/// </summary>
public static class Gates
{
    public static readonly Guid GateService = Guid.Parse("0000ffe0-0000-1000-8000-00805f9b34fb");
    public static readonly Guid KeyCharacteristic = Guid.Parse("0000ffe1-0000-1000-8000-00805f9b34fb");
    private static readonly TimeSpan ScanTimeout = TimeSpan.FromSeconds(10);

    /// <summary>The Bluetooth id of the gate advertising the given GUID as its name, or null.</summary>
    public static async Task<string?> ScanForGuid(string guid)
    {
        var device = await Scan(d => string.Equals(d.Name, guid, StringComparison.OrdinalIgnoreCase));
        return device?.Id.ToString();
    }

    /// <summary>
    /// Connects to the gate with this serial number (its name or Bluetooth id) and sends the key
    /// code; true when the gate accepted it.
    /// </summary>
    public static async Task<bool> OpenGate(string serialNumber, string keycode)
    {
        var device = await Scan(d => d.Name == serialNumber || d.Id.ToString() == serialNumber);
        if (device is null)
        {
            LogUtils.Log($"Gate {serialNumber} not found");
            return false;
        }

        var adapter = CrossBluetoothLE.Current.Adapter;
        try
        {
            await adapter.ConnectToDeviceAsync(device);
            var service = await device.GetServiceAsync(GateService);
            var characteristic = service is null ? null : await service.GetCharacteristicAsync(KeyCharacteristic);
            return characteristic is not null && await characteristic.WriteAsync(Encoding.UTF8.GetBytes(keycode));
        }
        catch (Exception e)
        {
            LogUtils.Log($"Gate {serialNumber} could not be opened: {e.Message}");
            return false;
        }
        finally
        {
            await adapter.DisconnectDeviceAsync(device);
        }
    }

    private static async Task<IDevice?> Scan(Func<IDevice, bool> match)
    {
        var adapter = CrossBluetoothLE.Current.Adapter;
        var found = new TaskCompletionSource<IDevice?>(TaskCreationOptions.RunContinuationsAsynchronously);
        void OnDiscovered(object? sender, Plugin.BLE.Abstractions.EventArgs.DeviceEventArgs e)
        {
            if (match(e.Device)) found.TrySetResult(e.Device);
        }

        adapter.DeviceDiscovered += OnDiscovered;
        try
        {
            using var timeout = new CancellationTokenSource(ScanTimeout);
            var scan = adapter.StartScanningForDevicesAsync(match, timeout.Token);
            await Task.WhenAny(found.Task, scan);
            found.TrySetResult(null);
            await adapter.StopScanningForDevicesAsync();
            return await found.Task;
        }
        catch (Exception e)
        {
            LogUtils.Log($"Bluetooth scan failed: {e.Message}");
            return null;
        }
        finally
        {
            adapter.DeviceDiscovered -= OnDiscovered;
        }
    }
}
