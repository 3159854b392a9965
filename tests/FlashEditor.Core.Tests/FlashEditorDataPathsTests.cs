/*
 * Checks that the override variable moves the settings and crash log files under its root and that
 * a relative value is refused when a path is read; with the variable unset, the root is the local
 * application data folder.
 */
using FlashEditor.Core;

namespace FlashEditor.Core.Tests;

public class FlashEditorDataPathsTests
{
    [Fact]
    public void OverrideVariableMovesEveryPathAndMustBeAbsolute()
    {
        var variable = FlashEditorDataPaths.LocalAppDataOverrideEnvironmentVariable;
        var root = Path.Combine(Path.GetTempPath(), "flash-editor-data");
        try
        {
            Environment.SetEnvironmentVariable(variable, root);
            Assert.Equal(Path.Combine(root, "FlashEditor", "settings.json"), FlashEditorDataPaths.SettingsFile);
            Assert.Equal(Path.Combine(root, "FlashEditor", "Logs", "FlashEditor.log"), FlashEditorDataPaths.CrashLogFile);

            Environment.SetEnvironmentVariable(variable, "relative/data");
            Assert.Throws<InvalidOperationException>(() => FlashEditorDataPaths.LogsDirectory);

            Environment.SetEnvironmentVariable(variable, null);
            Assert.Equal(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                FlashEditorDataPaths.LocalAppDataRoot);
        }
        finally
        {
            // Environment variables are shared by the whole process, so the override is cleared
            // even when an assertion fails, leaving other tests on the default root.
            Environment.SetEnvironmentVariable(variable, null);
        }
    }
}
