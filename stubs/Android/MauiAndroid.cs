// Stand-in for MAUI's Android platform layer (Microsoft.Maui.MauiApplication and
// MauiAppCompatActivity), which comes from the MAUI workload on a phone: the application builds
// the MauiApp, the activity creates the app's window and shows it on the stand-in phone.
using Android.OS;
using Android.Runtime;
using Microsoft.Extensions.DependencyInjection;

namespace Microsoft.Maui
{
    public abstract class MauiApplication : Android.App.Application
    {
        protected MauiApplication(IntPtr handle, JniHandleOwnership ownership) : base(handle, ownership) { }

        public static MauiApplication Current { get; private set; } = null!;

        public IServiceProvider Services { get; private set; } = null!;

        public IApplication Application { get; private set; } = null!;

        protected abstract Hosting.MauiApp CreateMauiApp();

        public override void OnCreate()
        {
            Current = this;
            Services = CreateMauiApp().Services;
            Application = Services.GetRequiredService<IApplication>();
            base.OnCreate();
        }
    }

    public class MauiAppCompatActivity : Android.App.Activity
    {
        protected override void OnCreate(Bundle? savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            var context = TuneBitPhone.Handset.Current.Context(MauiApplication.Current.Services);
            var window = MauiApplication.Current.Application.CreateWindow(new ActivationState(context));
            TuneBitPhone.Handset.Current.Show(window);
            window.Created();
            window.Activated();
            window.Resumed();
        }
    }
}
