using GameScan.Core.Auth;
using Velopack;

namespace GameScan.App;

/// <summary>The executable's real entry point; delegates straight into WPF's.</summary>
public static class Program
{
    /// <summary>Hands control to Velopack first, then to the WPF application.</summary>
    [STAThread]
    public static void Main()
    {
        // Has to run before anything else. When the process was started by the installer to
        // perform an install, update or uninstall, it handles that and exits right here: it does
        // not start the application below. Doing real work first would delay or defeat those
        // checks, so nothing should move above this line.
        VelopackApp.Build()
            .OnBeforeUninstallFastCallback(_ => new ProtectedSessionStore().RemoveFromThisPc())
            .Run();

        // Reached only on a normal launch; installer hooks have already exited inside Run.
        App.Main();
    }
}
