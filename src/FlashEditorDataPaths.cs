/*
 * Resolves where the editor keeps settings and logs under a local application data root, which an
 * environment variable can redirect. Every property recomputes its path on each access. A change
 * to the variable therefore takes effect at once, and an invalid override makes every property
 * throw.
 */
namespace FlashEditor.Core;

using System.IO;

public static class FlashEditorDataPaths
{
    public const string LocalAppDataOverrideEnvironmentVariable = "FLASHEDITOR_LOCALAPPDATA";

    public static string LocalAppDataRoot => ResolveLocalAppDataRoot();

    public static string ApplicationDataDirectory =>
        System.IO.Path.Combine(LocalAppDataRoot, "FlashEditor");

    public static string SettingsFile =>
        System.IO.Path.Combine(ApplicationDataDirectory, "settings.json");

    public static string LogsDirectory =>
        System.IO.Path.Combine(ApplicationDataDirectory, "Logs");

    public static string CrashLogFile =>
        System.IO.Path.Combine(LogsDirectory, "FlashEditor.log");

    /// <summary>
    /// When the variable is unset, the user's local application data folder is used. A set value
    /// must be a fully qualified path and is normalized by GetFullPath.
    /// </summary>
    private static string ResolveLocalAppDataRoot()
    {
        string? localAppDataOverride = Environment.GetEnvironmentVariable(LocalAppDataOverrideEnvironmentVariable);
        if (localAppDataOverride is null)
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        }

        if (string.IsNullOrWhiteSpace(localAppDataOverride) ||
            !System.IO.Path.IsPathFullyQualified(localAppDataOverride))
        {
            throw new InvalidOperationException(
                LocalAppDataOverrideEnvironmentVariable + " must contain an absolute path.");
        }

        // Normalization errors are rethrown as InvalidOperationException, so callers see one
        // exception type for any bad override.
        try
        {
            return System.IO.Path.GetFullPath(localAppDataOverride);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            throw new InvalidOperationException(
                LocalAppDataOverrideEnvironmentVariable + " must contain a valid absolute path.",
                ex);
        }
    }
}
