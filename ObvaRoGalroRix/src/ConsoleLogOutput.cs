using NLog;
using System;

namespace ObvaRo.GalroRix;

/// <summary>
/// Static class to log on the console.
/// </summary>
public static class ConsoleLogOutput
{
    // Keep the original log level, so we can restore it.
    private static string origConsoleLogLevel;

    /// <summary>
    /// Enable output to the console window.
    /// </summary>
    public static void EnableConsoleInfoLog()
    {
        // Read on every call, so a second enable before a reset overwrites the saved level with
        // "Info".
        origConsoleLogLevel = LogManager.Configuration.Variables["consoleLevel"].ToString();
        if (origConsoleLogLevel.Equals("Info", StringComparison.CurrentCultureIgnoreCase) ||
            origConsoleLogLevel.Equals("Debug", StringComparison.CurrentCultureIgnoreCase) ||
            origConsoleLogLevel.Equals("Trace", StringComparison.CurrentCultureIgnoreCase))
        {
            // Don't modify the log level, as it is more fine grained than Info.
            return;
        }
        // Only Warn, Error, Fatal or Off reach here; raise to Info so the startup banner and
        // warnings show.
        LogManager.Configuration.Variables["consoleLevel"] = "Info";
        LogManager.ReconfigExistingLoggers();
    }

    /// <summary>
    /// Reset the log level back to its original state.
    /// </summary>
    public static void ResetConsoleInfoLog()
    {
        // Restores whatever the last enable read, even if that enable returned early without
        // changing anything.
        LogManager.Configuration.Variables["consoleLevel"] = origConsoleLogLevel;
        LogManager.ReconfigExistingLoggers();
    }
}
