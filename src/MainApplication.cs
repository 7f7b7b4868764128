/*
 * Android application entry point; it hands MAUI startup to MauiProgram.CreateMauiApp.
 */
using System;
using Android.App;
using Android.Runtime;

namespace TuneBitsApp
{
    [Application]
    public class MainApplication : Microsoft.Maui.MauiApplication
    {
        /// <summary>
        /// Android uses this handle constructor to create the managed instance from native code.
        /// </summary>
        public MainApplication(IntPtr handle, JniHandleOwnership ownership) : base(handle, ownership)
        {
        }

        protected override Microsoft.Maui.Hosting.MauiApp CreateMauiApp() => MauiProgram.CreateMauiApp();
    }
}
