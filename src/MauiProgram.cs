/*
 * Builds the MAUI app with App as its root, two OpenSans fonts, and the Android audio previewer.
 */
using Microsoft.Extensions.Logging;

namespace TuneBitsApp
{
    public static class MauiProgram
    {
        public static MauiApp CreateMauiApp()
        {
            var builder = MauiApp.CreateBuilder();
            builder
                .UseMauiApp<App>()
                .ConfigureFonts(fonts =>
                {
                    // The second argument is the alias that views use as their FontFamily.
                    fonts.AddFont("OpenSans-Regular.ttf", "OpenSansRegular");
                    fonts.AddFont("OpenSans-Semibold.ttf", "OpenSansSemibold");
                });
            // Singleton means the app shares one previewer instance for its whole lifetime.
            builder.Services.AddSingleton<IAudioPreviewer, Platforms.Android.AudioPreviewer>();

            return builder.Build();
        }
    }
}
