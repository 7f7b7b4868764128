namespace TuneBitsApp;

public class App : Application
{
    // The pages hide Shell's bar and navigate with Navigation.PushAsync.
    protected override Window CreateWindow(IActivationState? activationState)
        => new(new Shell { Items = { new ShellContent { Content = new MainPage() } } });
}
