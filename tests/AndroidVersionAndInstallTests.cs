/*
 * Covers reading version code and name from both app types, and installing through the adb stub.
 * Environment variables steer the stub: ADB_STUB_DEVICE_DIR names the folder that stands for the
 * device, and ADB_STUB_NO_DEVICE reports no device. Each test clears its variable in finally so
 * later tests see the default.
 */
using System;
using System.IO;
using Xunit;
using static AndroidApps;

public class AndroidVersionAndInstallTests
{
    [Theory]
    [InlineData("game.apk")]
    [InlineData("game.aab")]
    public void QueryVersion(string fileName)
    {
        // versionCode 42 differs from Make's default 5, so reading it back proves the value comes
        // from this app.
        var app = Make(NewDirectory(), fileName, versionCode: 42);

        Assert.True(AAPUtilities.GetVersionInfo(Context, app, out int versionCode, out string versionName), Log());
        Assert.Equal(42, versionCode);
        Assert.Equal("1.0", versionName);
        // The .txt path does not exist, yet the call fails on its extension and logs why.
        Assert.False(AAPUtilities.GetVersionInfo(Context, Path.ChangeExtension(app, ".txt"), out _, out _));
        Assert.Contains(".txt' needs to point to .apk or .aab", Log());
    }

    [Theory]
    [InlineData("game.apk")]
    [InlineData("game.aab")]
    public void InstallAPatchedApp(string fileName)
    {
        var device = NewDirectory();
        Environment.SetEnvironmentVariable("ADB_STUB_DEVICE_DIR", device);
        try
        {
            var result = AAPMain.Patch(Context, new PatchInput { Path = Make(NewDirectory(), fileName) });
            Assert.True(result.Success, Log());

            AAPUtilities.Install(Context, result.Path, result.SigningInformation);

            var log = Log();
            Assert.DoesNotContain("Exception caught", log);
            Assert.Contains("Success", log);
            // Exactly one .apk is expected on the device even when an .aab was patched.
            Assert.Single(Directory.GetFiles(device, "*.apk"));
        }
        finally
        {
            Environment.SetEnvironmentVariable("ADB_STUB_DEVICE_DIR", null);
        }
    }

    [Fact]
    public void InstallWithNoDeviceLogsTheReason()
    {
        var apk = Make(NewDirectory(), "game.apk");
        Environment.SetEnvironmentVariable("ADB_STUB_NO_DEVICE", "1");
        try
        {
            // Empty signing information is enough here, because the missing device is reported as
            // an exception in the log.
            AAPUtilities.Install(Context, apk, new SigningInformation());
        }
        finally
        {
            Environment.SetEnvironmentVariable("ADB_STUB_NO_DEVICE", null);
        }

        var log = Log();
        Assert.Contains("Exception caught", log);
        Assert.Contains("No android devices connected?", log);
    }
}
