/*
 * The program's start. The command line gives the files to open once the window has loaded and
 * the --selftest switch; the settings are loaded before the main window is built, because its
 * constructor restores its size from them. The theme is in App.xaml.
 */
using System.Windows;
using IxtaTor.Core;

namespace IxtaTor;

public partial class App : Application
{
    public static bool SelfTest { get; private set; }
    public static string[] StartupFiles { get; private set; } = [];

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        SelfTest = e.Args.Contains("--selftest");
        StartupFiles = e.Args.Where(a => a != "--selftest").ToArray();
        AppStore.Load();
        new MainWindow().Show();
    }
}
