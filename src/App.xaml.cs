using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Graphics.Text;


#if ANDROID
using harmonizer_mobile.Models;
using Android;
using harmonizer_mobile.Platforms.Android.Recording;
#endif


namespace harmonizer_mobile;

public partial class App : Application
{
    public App(IRecordingService recordingService)
	{
		InitializeComponent();
		MainPage = new MainPage(recordingService);
    }
}
