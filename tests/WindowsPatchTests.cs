using System;
using System.IO;
using System.Text;
using WindowsImageTools;
using Xunit;
using static PeFiles;

public class WindowsPatchTests
{
    const string Feed = "https://security-patches.vendor.example/patch-feed/winplayers/";
    static readonly byte[] ServedDll = Encoding.ASCII.GetBytes("patched UnityPlayer.dll");

    static WindowsPatchTests()
    {
        // Both lists start empty, so a hash that no test has listed is reported as not found.
        PatchServer.Append(Feed + "list.txt", "");
        PatchServer.Append(Feed + "patched_list.txt", "");
    }

    internal static string List(string path, string served = null, string list = "list.txt")
    {
        // Executables and DLLs are hashed by different helpers and are served under different file
        // names.
        var exe = path.EndsWith(".exe");
        Assert.True((exe ? WindowsImageHelper.HashUnityPlayerExecutable(path, out var sha1) : WindowsImageHelper.HashUnityPlayerDll(path, out sha1)) == WindowsImageError.Ok);
        PatchServer.Append(Feed + list, sha1);
        PatchServer.Write(Feed + sha1 + (exe ? "/UnityPlayerP.exe" : "/UnityPlayerP.dll"), served == null ? ServedDll : File.ReadAllBytes(served));
        return path;
    }

    static string Write(string path, byte[] bytes) => MachOFiles.Write(path, bytes);

    static PatchResult Patch(string picked)
    {
        // Clearing the log first means AndroidApps.Log() shows only this run.
        AAPLogger.Clear();
        var result = new PatchResult();
        Frames.Run(WindowsPatcher.Patch(new WindowsPatcher.PatchInput { PickedFilePath = picked }, result));
        return result;
    }

    /// <summary>
    /// An empty pick means the app directory itself. Picking Game.exe means a file next to the
    /// player. Either way the DLL must be found, even in a subdirectory.
    /// </summary>
    [Theory]
    [InlineData("UnityPlayer.dll", "UnityPlayer.dll")]
    [InlineData("UnityPlayer.dll", "")]
    [InlineData("x64/Game/UnityPlayer.dll", "")]
    [InlineData("UnityPlayer.dll", "Game.exe")]
    public void PatchUnityPlayerDll(string dll, string picked)
    {
        var app = AndroidApps.NewDirectory();
        var player = List(Write(Path.Combine(app, dll), Player("dll player " + dll + picked)));
        // This Game.exe is plain text, not a PE image.
        File.WriteAllText(Path.Combine(app, "Game.exe"), "launcher");

        var result = Patch(Path.Combine(app, picked));

        Assert.True(result.Success && !result.PatchNotFound, AndroidApps.Log());
        Assert.Equal(ServedDll, File.ReadAllBytes(player));
    }

    [Fact]
    public void DllHashLeavesTheSignatureOut()
    {
        var dir = AndroidApps.NewDirectory();
        WindowsImageHelper.HashUnityPlayerDll(Write(Path.Combine(dir, "a.dll"), Player("signed")), out var unsigned);
        // These are the same sections as Player("signed") plus an 8-byte certificate and a
        // checksum, so the hash must equal the unsigned one.
        WindowsImageHelper.HashUnityPlayerDll(Write(Path.Combine(dir, "b.dll"), Build(Amd64, new[] { (".text", "signed".PadRight(0x200, '.')), (".rdata", "data of signed"), (".rsrc", "target resources") }, new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 })), out var signed);
        // One letter differs, so the hash must differ.
        WindowsImageHelper.HashUnityPlayerDll(Write(Path.Combine(dir, "c.dll"), Player("signet")), out var other);
        Assert.Equal(unsigned, signed);
        Assert.NotEqual(unsigned, other);
        // 40 lowercase hex digits is the length of a SHA-1 digest.
        Assert.Matches("^[0-9a-f]{40}$", unsigned);
    }

    [Fact]
    public void PatchRebuildsAnExecutableWithThePlayerLinkedIn()
    {
        var game = Write(Path.Combine(AndroidApps.NewDirectory(), "Game.exe"), Player("linked player"));
        var served = Write(Path.Combine(AndroidApps.NewDirectory(), "UnityPlayerP.exe"), Player("fixed player", "served resources"));
        List(game, served);

        var result = Patch(game);

        Assert.True(result.Success && !result.PatchNotFound, AndroidApps.Log());
        // Code and data must come from the served image, while the resources stay the target's.
        var patched = Encoding.ASCII.GetString(File.ReadAllBytes(game));
        Assert.Contains("fixed player", patched);
        Assert.Contains("data of fixed player", patched);
        Assert.Contains("target resources", patched);
        Assert.DoesNotContain("linked player", patched);
    }

    [Fact]
    public void PatchReportsWhatItCannotPatch()
    {
        // This file is listed only in patched_list.txt, so it counts as already patched.
        var patched = Patch(List(Write(Path.Combine(AndroidApps.NewDirectory(), "UnityPlayer.dll"), Player("patched dll")), list: "patched_list.txt"));
        Assert.True(patched.Success && patched.PatchNotFound);
        Assert.Contains("is already patched", AndroidApps.Log());

        Assert.True(Patch(Write(Path.Combine(AndroidApps.NewDirectory(), "UnityPlayer.dll"), Player("unknown dll"))).PatchNotFound);
        Assert.Contains("Patch hash not found", AndroidApps.Log());

        Patch(Write(Path.Combine(AndroidApps.NewDirectory(), "Tool.exe"), Encoding.ASCII.GetBytes("not a program")));
        Assert.Contains("is not a UnityPlayer executable, skipping", AndroidApps.Log());

        Assert.Contains("Invalid file name", Patch(Write(Path.Combine(AndroidApps.NewDirectory(), "Player.dll"), Player("x"))).Message.ToString());
        Assert.Contains("Invalid file extension", Patch(Write(Path.Combine(AndroidApps.NewDirectory(), "UnityPlayer.txt"), Player("x"))).Message.ToString());
        Assert.Contains("No UnityPlayers found at path", Patch(Path.Combine(AndroidApps.NewDirectory(), "missing")).Message.ToString());

        var game = Write(Path.Combine(AndroidApps.NewDirectory(), "Game.exe"), Player("short player"));
        // The served code section is 0x400 bytes, while the target's is 0x200.
        List(game, Write(Path.Combine(AndroidApps.NewDirectory(), "UnityPlayerP.exe"), Player("long player", codeSize: 0x400)));
        Assert.Contains("Error occurred while patching UnityPlayer executable", Patch(game).Message.ToString());
        Assert.Contains("mismatching code section size", AndroidApps.Log());

        var locked = List(Write(Path.Combine(AndroidApps.NewDirectory(), "UnityPlayer.dll"), Player("locked dll")));
        // A read-only directory makes the patcher's write fail.
        AndroidApps.WhileReadOnly(Path.GetDirectoryName(locked), () =>
            Assert.Equal("Patching failed with a caught exception, see log for more information.", Patch(locked).Message?.FormatString));

        var root = Environment.GetEnvironmentVariable("WEB_REQUEST_ROOT");
        // Port 1 on loopback refuses connections. The old value is restored in finally so later
        // tests still reach the feed.
        Environment.SetEnvironmentVariable("WEB_REQUEST_ROOT", "http://127.0.0.1:1");
        try
        {
            Assert.Contains("WebRequest was not successful", Patch(Write(Path.Combine(AndroidApps.NewDirectory(), "UnityPlayer.dll"), Player("x"))).Message.ToString());
        }
        finally
        {
            Environment.SetEnvironmentVariable("WEB_REQUEST_ROOT", root);
        }
    }
}
