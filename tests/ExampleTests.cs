using System;
using System.Diagnostics;
using System.IO;
using Xunit;

/// <summary>The app's screens, started as the README says and used through standard input.</summary>
public class ExampleTests
{
    /// <summary>
    /// Starts Example.dll with dotnet, passing the scene name as its argument. Each action goes on
    /// its own line of standard input, followed by quit. All standard output is returned once the
    /// process exits.
    /// </summary>
    static string Run(string scene, params string[] actions)
    {
        _ = PatchServer.Root;
        // Takes the build configuration from the test output path. For example,
        // …/bin/Debug/net10.0/ loses its trailing separator, GetDirectoryName gives …/bin/Debug,
        // and GetFileName gives "Debug".
        var configuration = Path.GetFileName(Path.GetDirectoryName(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar)));
        var info = new ProcessStartInfo("dotnet") { WorkingDirectory = AndroidApps.Root, RedirectStandardInput = true, RedirectStandardOutput = true };
        info.ArgumentList.Add(Path.Combine(AndroidApps.Root, "example", "bin", configuration, "net10.0", "Example.dll"));
        info.ArgumentList.Add(scene);
        using var process = Process.Start(info);
        process.StandardInput.Write(string.Join("\n", actions) + "\nquit\n");
        // Closing input after quit means the app never waits for more lines.
        process.StandardInput.Close();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return output;
    }

    [Fact]
    public void AndroidScreenPatchesAndInstalls()
    {
        var dir = AndroidApps.NewDirectory();
        var apk = AndroidApps.Make(dir, "game.apk");
        var device = AndroidApps.NewDirectory();
        Environment.SetEnvironmentVariable("ADB_STUB_DEVICE_DIR", device);
        try
        {
            var output = Run("AndroidPatcherScene", $"type application-path-text-field {apk}", "type version-code-integer-field 6",
                "click patch-button", "wait", "click install-button", "wait");
            Assert.Contains("result-status: Success", output);
            // The patched file lands beside the input app, in the same folder Make used.
            Assert.Contains($"results-path: {dir}/game.patched.apk", output);
            Assert.Contains($"[open {dir}]", output);
            Assert.Contains("[-] Success", output);
            // The device folder must end up with exactly one installed .apk.
            Assert.Single(Directory.GetFiles(device, "*.apk"));
        }
        finally
        {
            Environment.SetEnvironmentVariable("ADB_STUB_DEVICE_DIR", null);
        }
    }

    [Fact]
    public void AndroidScreenTellsOfANewerVersionAndEnablesActionsByState()
    {
        var apk = AndroidApps.Make(AndroidApps.NewDirectory(), "game.apk");
        // Install is clicked before any patch, to see that it is disabled at first.
        var output = Run("AndroidPatcherScene", "click install-button", $"type application-path-text-field {apk}", "type version-code-integer-field 6",
            "click patch-button", "wait");
        // Cuts out the screen printed after an action: from that action's prompt line up to the
        // next "\n> " prompt.
        string Screen(string action) => output.Substring(output.IndexOf(action)).Split("\n> ")[0];
        // The text before the first prompt is the start screen, so the warning appears before any
        // action runs.
        Assert.Contains("outdated-version-warning: A newer version of the Unity Application Patcher is available: 999.0\n", output.Split("\n> ")[0]);
        Assert.Contains("install-button: Install (disabled)", Screen("> click install-button"));
        Assert.DoesNotContain("Exception caught", output);
        // Right after the click and before wait, the patch button shows as disabled.
        Assert.Contains("patch-button: Patch (disabled)", Screen("> click patch-button"));
        // The trailing \n makes sure there is no "(disabled)" suffix once patching has finished.
        Assert.Contains("install-button: Install\n", Screen("> wait"));
    }

    [Fact]
    public void AndroidScreenQueriesTheVersion()
    {
        var apk = AndroidApps.Make(AndroidApps.NewDirectory(), "game.apk", versionCode: 17);
        // Make is given 17 so the displayed code can only come from this app.
        Assert.Contains("current-version-code: Current version code: 17", Run("AndroidPatcherScene", $"type application-path-text-field {apk}", "click query-version-button"));
    }

    [Fact]
    public void AndroidScreenChecksRequiredFieldsAndClearsTheForm()
    {
        // Patch is clicked on an empty form, then one field is typed and the form is cleared.
        var output = Run("AndroidPatcherScene", "click patch-button", "type keystore-text-field my.jks", "click clear-form-button");
        Assert.Contains("application-path-text-field: \"\" (required-field)", output);
        Assert.Contains("[-] Missing required fields", output);
        Assert.Contains("keystore-text-field: \"my.jks\"", output);
        // LastIndexOf limits the check to the screen printed after the clear.
        Assert.Contains("keystore-text-field: \"\"\n", output.Substring(output.LastIndexOf("> click clear-form-button")));
    }

    [Fact]
    public void WindowsScreenPatches()
    {
        var dll = WindowsPatchTests.List(MachOFiles.Write(Path.Combine(AndroidApps.NewDirectory(), "UnityPlayer.dll"), PeFiles.Player("screen dll")));
        var output = Run("WindowsPatcherScene", $"type unity-library-path-text-field {dll}", "click patch-button", "wait");
        Assert.Contains("result-status: Success", output);
    }

    [Fact]
    public void MacScreenPatches()
    {
        // The player bundle is built with MacPatchTests' helpers.
        var app = MacPatchTests.Bundle(MacPatchTests.Player("screen player"));
        var output = Run("MacPatcherScene", $"type application-path-text-field {app}", "click patch-button", "wait");
        Assert.Contains("result-status: Success", output);
    }

    [Fact]
    public void SidebarAndLanguageDropdownSwitchScreenAndLocale()
    {
        // Picks the dropdown's first entry and then switches to the Mac screen, so the locale is
        // expected to carry over.
        var output = Run("AndroidPatcherScene", "choose LanguageDropdown 0", "click MacButton");
        Assert.Contains("result-status: 无", output);
        Assert.Contains("== MacPatcherScene ==", output);
        // Every dropdown label is shown in the chosen locale, with the current choice first.
        Assert.Contains("LanguageDropdown: 中文 [中文 | 英语 | 日语 | 韩语]", output);
    }
}
