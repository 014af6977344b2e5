using System.Configuration;

namespace SwtorLauncher.Tests;

public class StartupTests
{
    /// <summary>The launcher's config asks for per-monitor DPI awareness, and the runtime can read
    /// it: an unreadable config also fails every HTTPS call under Mono.</summary>
    [Fact]
    public void LauncherConfig_IsReadable_AndPerMonitorAware()
    {
        var config = ConfigurationManager.OpenExeConfiguration(Installer.CurrentExe);
        Assert.NotNull(config.GetSection("System.Windows.Forms.ApplicationConfigurationSection"));
        Assert.Contains("\"PerMonitorV2\"", File.ReadAllText(config.FilePath));
    }
}
