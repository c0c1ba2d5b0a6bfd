/*
 * The program's version as the About box shows it: the assembly's informational version (the
 * project's <Version>) without the build metadata the SDK appends after '+'.
 */
using System.Reflection;

namespace IxtaTor;

public static class Updater
{
    public static string CurrentVersion { get; } =
        (typeof(Updater).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "").Split('+')[0];
}
