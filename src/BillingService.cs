#if ANDROID
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.OS;
using Android.Provider;
using Android.Runtime;
using Android.Widget;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using System.Security.Cryptography;
using static harmonizer_mobile.harmonica_base_functions;
using harmonizer_mobile.Platforms.Android;
using Plugin.InAppBilling;
using Microsoft.Maui;
using Android.Net.Wifi;
using Android.Hardware.Camera2.Params;
using Android.Icu.Number;
using Android.Icu.Util;
#endif
