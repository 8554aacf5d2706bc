/*
 * Locks the current Android activity to portrait or reverse portrait.
 */
using Android.App;
using Android.Content.PM;
using Microsoft.Maui.ApplicationModel;

namespace harmonizer_mobile.Services
{
    public class DeviceOrientationService
    {
        // Force the device orientation.
        public void SetOrientation(DeviceOrientation orientation)
        {
            var activity = Microsoft.Maui.ApplicationModel.ActivityStateManager.Default.GetCurrentActivity();
            // With no current activity the call does nothing.
            if (activity != null)
            {
                // Only ReversePortrait maps to reverse portrait; every other DeviceOrientation
                // value falls back to Portrait.
                activity.RequestedOrientation = orientation == DeviceOrientation.ReversePortrait ?
                    ScreenOrientation.ReversePortrait : ScreenOrientation.Portrait;
            }
        }
    }
}
