/*
 * Creates the app, whose window shows an AppShell as its page.
 */
namespace MelviTec;

public partial class App : Application
{
    public App()
    {
        InitializeComponent();
    }

    protected override Window CreateWindow(IActivationState? activationState) => new(new AppShell());
}
