using Microsoft.Win32;

namespace SwtorLauncher.Tests;

public class InstallerTests
{
    /// <summary>
    /// The installer writes this key under HKCU, so no elevation is needed. The test reads and
    /// removes it in the real user profile.
    /// </summary>
    private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\SWTORDX12Launcher";

    [Fact]
    public void InstallSelf_ThenUninstall()
    {
        // CreateDirectory returns the existing Desktop folder, and creates it on profiles that
        // have none, so the shortcut can be written.
        var desktop = Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)).FullName;
        var shortcut = Path.Combine(desktop, Branding.Product + ".url");

        Installer.InstallSelf(createShortcut: true);
        Assert.True(Installer.IsInstalled);
        Assert.True(File.Exists(Path.Combine(Installer.ProgramDir, "System.Text.Json.dll")));
        using (var key = Registry.CurrentUser.OpenSubKey(UninstallKey)!)
        {
            Assert.Equal(Branding.Product, key.GetValue("DisplayName"));
            // The exe path is quoted so that a ProgramDir containing spaces still parses.
            Assert.Equal($"\"{Path.Combine(Installer.ProgramDir, "launcher.exe")}\" --uninstall", key.GetValue("UninstallString"));
        }
        Assert.Contains("URL=file://", File.ReadAllText(shortcut));

        // Uninstall says so in a message box; it is closed as soon as it shows.
        EventHandler close = (_, _) => { foreach (var form in Application.OpenForms.Cast<Form>().ToList()) form.Close(); };
        // The message box is modal and would block the test; the handler is removed in finally so
        // it cannot close forms in later tests.
        Application.Idle += close;
        try { Installer.Uninstall(); }
        finally { Application.Idle -= close; }
        Assert.False(Directory.Exists(Installer.ProgramDir));
        Assert.Null(Registry.CurrentUser.OpenSubKey(UninstallKey));
        Assert.False(File.Exists(shortcut));
    }

    [Fact]
    public void GameFiles_AreFoundBesideTheLauncher_OrInItsOwnFolder()
    {
        var launcherDir = Path.GetDirectoryName(Installer.CurrentExe)!;
        var beside = Path.Combine(launcherDir, "game-" + Guid.NewGuid().ToString("N"));
        var marker = Path.Combine("swtor", "retailclient", "swtor_dual.icb");
        // Precondition: no game files beside the launcher or in its folder before the test.
        Assert.Null(Installer.DetectLocalGameFiles());
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(beside, marker))!);
            File.WriteAllText(Path.Combine(beside, marker), "");
            // A game folder next to the launcher is detected, but GameFolder is set only when the
            // launcher sits inside the game folder itself.
            Assert.Equal(beside, Installer.DetectLocalGameFiles());
            Assert.Null(Installer.GameFolder);

            Directory.CreateDirectory(Path.Combine(launcherDir, "swtor", "retailclient"));
            File.WriteAllText(Path.Combine(launcherDir, marker), "");
            Assert.Equal(launcherDir, Installer.GameFolder);
            Assert.Equal(launcherDir, Installer.DetectLocalGameFiles());
            // When the launcher lives in the game folder, settings move to its ".launcher"
            // subfolder.
            Assert.Equal(Path.Combine(launcherDir, ".launcher"), Settings.Folder);
        }
        finally
        {
            Directory.Delete(beside, recursive: true);
            // The "swtor" folder exists only if the test got past its second half.
            if (Directory.Exists(Path.Combine(launcherDir, "swtor"))) Directory.Delete(Path.Combine(launcherDir, "swtor"), recursive: true);
        }
    }
}
