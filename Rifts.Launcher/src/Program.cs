using Avalonia;

namespace Rifts.Launcher;

public static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        // Clears the file that a self-update renamed away before this copy started.
        SelfUpdate.CleanUp();
        AppBuilder.Configure<App>().UsePlatformDetect().StartWithClassicDesktopLifetime(args);
    }
}
