/*
 * Opens the main window on a PeerChat folder in local application data, passing on the
 * command-line arguments.
 */
using System.IO;
using System.Windows;

namespace PeerChat;

public partial class App : Application
{
    /// <summary>
    /// Returns the argument after a flag, or null when the flag is missing or last.
    /// </summary>
    public static string? Argument(string[] arguments, string flag)
    {
        var index = Array.IndexOf(arguments, flag);
        return index >= 0 && index + 1 < arguments.Length ? arguments[index + 1] : null;
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        new MainWindow(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PeerChat"), e.Args).Show();
    }
}
