/*
 * Checks that the version checker logs and reports the newer version that PatchServer offers, and
 * that BatchmodeLogger formats a message onto standard output.
 */
using System;
using System.IO;
using Xunit;

public class EngineScriptTests
{
    [Fact]
    public void VersionCheckerTellsOfANewerVersion()
    {
        // PatchServer.Root is read only so that class is initialised before the check runs.
        _ = PatchServer.Root;
        // The log is cleared so that the newer-version message can only come from this run.
        AAPLogger.Clear();

        Frames.Run(VersionChecker.CheckForNewerVersionAndLog());

        Assert.Contains("A newer version of the Unity Application Patcher is available: 999.0", AndroidApps.Log());
        Assert.True(VersionChecker.TryGetNewerVersion(out var newest));
        Assert.Equal("999.0", newest);
        // The download URL handed to users must be the one PatchServer serves.
        Assert.Equal(PatchServer.DownloadUrl, VersionChecker.GetPatcherDownloadURL());
    }

    [Fact]
    public void BatchmodeLoggerWritesToStandardOutput()
    {
        var output = new StringWriter();
        var console = Console.Out;
        // Console.Out is process-wide, so it is swapped only for the call and restored in finally.
        Console.SetOut(output);
        try
        {
            // The format argument is filled in, so "Patching {0}" with "x" prints "Patching x".
            new BatchmodeLogger().Log("Patching {0}", "x");
        }
        finally
        {
            Console.SetOut(console);
        }
        Assert.Contains("Patching x", output.ToString());
    }
}
