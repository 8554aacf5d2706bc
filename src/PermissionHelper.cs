/*
 * Async helpers that check a runtime permission and prompt the user only when it isn't already
 * granted, returning true only if the final status is Granted. The storage helpers skip the check
 * and return true on Android when the OS major version is 13 or higher.
 */
using System.Threading.Tasks;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices;


public static class PermissionHelper
{
    public static async Task<bool> CheckOrRequestStorageWritePermission()
    {
        // StorageWrite is Deprecated Above Android 13 
        if (DeviceInfo.Platform == DevicePlatform.Android && DeviceInfo.Version.Major >= 13)
        {
            return true;
        }

        // When the permission is already granted, no prompt is shown and the result is returned at
        // once.
        var status = await Permissions.CheckStatusAsync<Permissions.StorageWrite>();
        if (status != PermissionStatus.Granted)
        {
            status = await Permissions.RequestAsync<Permissions.StorageWrite>();
        }

        return status == PermissionStatus.Granted;
    }

    public static async Task<bool> CheckOrRequestStorageReadPermission()
    {
        // StorageRead is Deprecated Above Android 13 
        if (DeviceInfo.Platform == DevicePlatform.Android && DeviceInfo.Version.Major >= 13)
        {
            return true;
        }

        var status = await Permissions.CheckStatusAsync<Permissions.StorageRead>();
        if (status != PermissionStatus.Granted)
        {
            status = await Permissions.RequestAsync<Permissions.StorageRead>();
        }

        return status == PermissionStatus.Granted;
    }

    public static async Task<bool> CheckOrRequestMicrophonePermission()
    {
        // Unlike storage, the microphone has no version shortcut and is checked on every platform.
        var status = await Permissions.CheckStatusAsync<Permissions.Microphone>();
        if (status != PermissionStatus.Granted)
        {
            status = await Permissions.RequestAsync<Permissions.Microphone>();
        }

        return status == PermissionStatus.Granted;
    }
}
