namespace SwtorLauncher;

/// <summary>
/// WinExe entry point. Bootstraps the WinForms application with per-monitor DPI awareness and
/// visual styles, then shows the login form.
/// </summary>
static class Program
{
    /// <summary>
    /// WinForms needs a single-threaded apartment on the UI thread for COM-based features such as
    /// clipboard and common dialogs.
    /// </summary>
    [STAThread]
    static void Main(string[] args)
    {
        // Must run before any window handle is created so the app is per-monitor aware.
        ApplicationConfiguration.Initialize();

        // Returns only when the login form closes, which ends the process.
        Application.Run(new LoginForm());
    }
}
