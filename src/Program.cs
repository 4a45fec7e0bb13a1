using RalroLor.Client;

internal static class Program
{
    /// <summary>
    /// The launcher's start: "RalroLor Client.json" and the bundled Builds folder sit beside the
    /// program.
    /// </summary>
    [STAThread]
    static void Main()
    {
        ApplicationConfiguration.Initialize();
        var store = new GameStore(AppContext.BaseDirectory);
        using var access = new AccessService(store);
        Application.Run(new LauncherWindow(store, access));
    }
}
