using Microsoft.Win32;

namespace SwtorLauncher;

/// <summary>
/// The launcher's per-user install (program folder, Apps &amp; Features entry, shortcuts) and the
/// game files it finds beside itself.
/// </summary>
public static class Installer
{
    private const string FolderName = "SWTORDX12Launcher";
    private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + FolderName;

    /// <summary>The client's original startup configuration, which marks a folder as game files
    /// (see <see cref="GameLauncher"/>).</summary>
    private static readonly string ClientConfiguration =
        Path.Combine(Path.GetDirectoryName(GameFiles.PatchedClient)!, "swtor_dual.icb");

    /// <summary>The running launcher's path.</summary>
    public static string CurrentExe => typeof(Installer).Assembly.Location;

    /// <summary>The per-user program folder the launcher installs to.</summary>
    public static string ProgramDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", FolderName);

    public static bool IsInstalled => File.Exists(InstalledExe);

    /// <summary>True when the running copy is the installed one.</summary>
    public static bool IsRunningInstalled => string.Equals(
        Path.GetFullPath(LauncherDir), Path.GetFullPath(ProgramDir), StringComparison.OrdinalIgnoreCase);

    /// <summary>The launcher's own folder when it holds game files, else null.</summary>
    public static string? GameFolder => HoldsGameFiles(LauncherDir) ? LauncherDir : null;

    /// <summary>The launcher's own folder or a folder beside it in there that holds game files, or null.</summary>
    public static string? DetectLocalGameFiles() =>
        GameFolder ?? Directory.EnumerateDirectories(LauncherDir).FirstOrDefault(HoldsGameFiles);

    private static string LauncherDir => Path.GetDirectoryName(CurrentExe)!;

    private static string InstalledExe => Path.Combine(ProgramDir, Path.GetFileName(CurrentExe));

    private static bool HoldsGameFiles(string folder) => File.Exists(Path.Combine(folder, ClientConfiguration));

    /// <summary>Shortcut files in the Start menu and, when asked, on the desktop.</summary>
    private static IEnumerable<string> Shortcuts(bool desktop) =>
        new[] { Environment.SpecialFolder.Programs, Environment.SpecialFolder.DesktopDirectory }
            .Take(desktop ? 2 : 1)
            .Select(Environment.GetFolderPath)
            .Where(Directory.Exists)
            .Select(folder => Path.Combine(folder, Branding.Product + ".url"));

    /// <summary>Copies the launcher and the files it runs with into <see cref="ProgramDir"/>,
    /// registers it in Apps &amp; Features and adds its shortcuts.</summary>
    public static void InstallSelf(bool createShortcut)
    {
        Directory.CreateDirectory(ProgramDir);
        var name = Path.GetFileNameWithoutExtension(CurrentExe);
        foreach (var file in Directory.EnumerateFiles(LauncherDir).Where(f =>
                     Path.GetFileName(f).StartsWith(name + ".", StringComparison.OrdinalIgnoreCase) ||
                     f.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)))
            File.Copy(file, Path.Combine(ProgramDir, Path.GetFileName(file)), true);

        var exe = InstalledExe;
        using (var key = Registry.CurrentUser.CreateSubKey(UninstallKey))
        {
            key.SetValue("DisplayName", Branding.Product);
            key.SetValue("DisplayVersion", Program.Version);
            key.SetValue("InstallLocation", ProgramDir);
            key.SetValue("UninstallString", $"\"{exe}\" --uninstall");
        }
        foreach (var shortcut in Shortcuts(createShortcut))
            File.WriteAllText(shortcut, $"[InternetShortcut]\r\nURL={new Uri(exe).AbsoluteUri}\r\nIconFile={exe}\r\nIconIndex=0\r\n");
    }

    /// <summary>Removes what <see cref="InstallSelf"/> made; settings and game files stay.</summary>
    public static void Uninstall()
    {
        foreach (var shortcut in Shortcuts(desktop: true)) File.Delete(shortcut);
        Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, throwOnMissingSubKey: false);
        if (Directory.Exists(ProgramDir)) Directory.Delete(ProgramDir, recursive: true);
        MessageBox.Show(Branding.Product + " was uninstalled. Your settings and game files were kept.",
            Branding.Product, MessageBoxButtons.OK, MessageBoxIcon.Information);
    }
}
