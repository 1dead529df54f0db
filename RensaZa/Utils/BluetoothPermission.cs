/*
 * Declares the Android Bluetooth, Bluetooth connect and Bluetooth scan permissions as one MAUI
 * platform permission, and marks each of them as requested at runtime.
 */
using Microsoft.Maui.ApplicationModel;

namespace RensaZa.Utils;

public class BluetoothPermission : Permissions.BasePlatformPermission
{
	public override (string androidPermission, bool isRuntime)[] RequiredPermissions => new List<(string androidPermission, bool isRuntime)>
	{
		(Android.Manifest.Permission.Bluetooth, true),
		(Android.Manifest.Permission.BluetoothConnect, true),
		(Android.Manifest.Permission.BluetoothScan, true)
	}.ToArray();
}
