using System.Windows;

namespace LayoutFix.App;

public static class Program
{
    /// <summary>Starts the program: a WPF application with no main window that runs until Quit,
    /// since LayoutFix lives in the tray.</summary>
    [STAThread]
    public static void Main()
    {
        var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        AppController? controller = null;
        app.Startup += (_, _) => controller = new AppController();
        app.Run();
        GC.KeepAlive(controller);
    }
}
