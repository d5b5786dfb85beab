using System;
using System.IO;
using UnityApplicationPatcher.MacOS;
using Xunit;
using static MachOFiles;

public class MacPatchTests
{
    const string Feed = "https://security-patches.example/PATCHES_CHANNEL_ID/macplayers/";
    static readonly byte[] Served = System.Text.Encoding.ASCII.GetBytes("patched player");

    static MacPatchTests()
    {
        // Both lists exist from the start, empty, so lookups find them even before any player adds
        // its hash.
        PatchServer.Append(Feed + "list.txt", "");
        PatchServer.Append(Feed + "patched_list.txt", "");
    }

    /// <summary>A player whose hash is listed as needing a patch (or as patched), with the patch served.</summary>
    internal static byte[] Player(string code, string installName = BundleInstallName, string list = "list.txt")
    {
        var player = Thin(code: code, installName: installName);
        var path = Write(Path.Combine(AndroidApps.NewDirectory(), "UnityPlayer.dylib"), player);
        // The hash is taken the same way the patcher takes it, so the listed entry matches the
        // file the patcher reads.
        Assert.True(MachOHasher.HashUnityPlayerDylib(path, out var hash) == SigningError.Ok);
        PatchServer.Append(Feed + list, hash);
        // The patch is served under the player's hash, and a successful patch replaces the dylib
        // with these bytes.
        PatchServer.Write(Feed + hash + "/UnityPlayerP.dylib", Served);
        return player;
    }

    internal static string Bundle(byte[] player, byte[] signature = null)
    {
        var app = Path.Combine(AndroidApps.NewDirectory(), "Game.app");
        Write(Path.Combine(app, "Contents", "Info.plist"), System.Text.Encoding.UTF8.GetBytes(
            "<?xml version=\"1.0\"?><plist version=\"1.0\"><dict><key>CFBundleExecutable</key><string>Game</string></dict></plist>"));
        // The main executable has no install name, and it is the only file that carries the given
        // signature.
        Write(Path.Combine(app, "Contents", "MacOS", "Game"), Thin(code: "game", installName: null, signature: signature));
        if (player != null)
            Write(Path.Combine(app, "Contents", "Frameworks", "UnityPlayer.dylib"), player);
        // This boot.config key is the one the patch rewrites.
        Write(Path.Combine(app, "Contents", "Resources", "Data", "boot.config"), System.Text.Encoding.ASCII.GetBytes("xrsdk-pre-init-library=libvr.dylib\n"));
        return app;
    }

    static PatchResult Patch(string picked, bool skipSigning = false)
    {
        // Cleared so each Log() reflects only this run. The DoesNotContain asserts rely on this.
        AAPLogger.Clear();
        var result = new PatchResult();
        Frames.Run(MacPatcher.Patch(new MacPatcher.PatchInput { PickedFilePath = picked, SkipSigning = skipSigning }, result));
        return result;
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void PatchAppBundle(bool pickTheDylib)
    {
        var app = Bundle(Player("bundle player " + pickTheDylib));
        var dylib = Path.Combine(app, "Contents", "Frameworks", "UnityPlayer.dylib");

        // Picking the bundle and picking the dylib inside it must patch the same file.
        var result = Patch(pickTheDylib ? dylib : app);

        Assert.True(result.Success && !result.PatchNotFound, AndroidApps.Log());
        Assert.Equal(Served, File.ReadAllBytes(dylib));
        Assert.StartsWith("8rsdk-pre-init-library", File.ReadAllText(Path.Combine(app, "Contents", "Resources", "Data", "boot.config")));
        // Code signing is expected to be unavailable on the test machine, so the patcher logs that
        // and still succeeds.
        Assert.Contains("code signing is not available on this machine", AndroidApps.Log());
    }

    [Fact]
    public void PatchDedicatedServerWithoutSigning()
    {
        var server = AndroidApps.NewDirectory();
        // The server install name marks a dedicated server, which is patched with no signing step
        // at all.
        var dylib = Write(Path.Combine(server, "UnityPlayer.dylib"), Player("server player", ServerInstallName));
        Write(Path.Combine(server, "Data", "boot.config"), System.Text.Encoding.ASCII.GetBytes("xrsdk-pre-init-library=x\n"));

        var result = Patch(server);

        Assert.True(result.Success && !result.PatchNotFound, AndroidApps.Log());
        Assert.Equal(Served, File.ReadAllBytes(dylib));
        Assert.StartsWith("8rsdk", File.ReadAllText(Path.Combine(server, "Data", "boot.config")));
        // No line mentions signing at all, not even a skip.
        Assert.DoesNotContain("sign", AndroidApps.Log(), StringComparison.OrdinalIgnoreCase);
    }

    [Fact]
    public void PatchWarnsWhenTheAppMustBeSignedByItsOwner()
    {
        // A hardened runtime without the library-validation entitlement is still patched, but with
        // a warning that the owner must sign it.
        var hardened = Bundle(Player("hardened player"), Signature(true, "com.apple.security.get-task-allow"));
        Assert.True(Patch(hardened).Success);
        Assert.Contains("uses hardened runtime and doesn't contain 'com.apple.security.cs.disable-library-validation' entitlement", AndroidApps.Log());

        var allowed = Bundle(Player("allowed player"), Signature(true, "com.apple.security.cs.disable-library-validation"));
        Assert.True(Patch(allowed).Success);
        Assert.DoesNotContain("uses hardened runtime", AndroidApps.Log());

        // With SkipSigning the player is still patched, and the skip is logged.
        Assert.True(Patch(Bundle(Player("skipped player")), skipSigning: true).Success);
        Assert.Contains("has been skipped", AndroidApps.Log());
    }

    [Fact]
    public void PatchReportsWhatItCannotPatch()
    {
        // A hash in the patched list means there is nothing to do.
        var patched = Patch(Bundle(Player("already patched", list: "patched_list.txt")));
        Assert.True(patched.Success && patched.PatchNotFound);
        Assert.Equal("Patch Not Needed", patched.Message.FormatString);

        // This player's hash is in no list.
        var unknown = Patch(Bundle(Thin(code: "unknown player")));
        Assert.True(unknown.Success && unknown.PatchNotFound);
        Assert.Contains("Patch hash not found", AndroidApps.Log());

        // Only files named UnityPlayer.dylib are accepted.
        var renamed = Write(Path.Combine(AndroidApps.NewDirectory(), "Player.dylib"), Thin());
        Assert.Contains("Invalid file name", Patch(renamed).Message.ToString());
        Assert.Contains("does not exist", Patch(Path.Combine(AndroidApps.NewDirectory(), "Missing.app")).Message.ToString());
        // With no player and no executable, no UnityPlayer library can be found.
        var noPlayer = Bundle(null);
        File.Delete(Path.Combine(noPlayer, "Contents", "MacOS", "Game"));
        Assert.Contains("UnityPlayer library", Patch(noPlayer).Message.ToString());

        var badEntitlements = Signature(true, "com.apple.security.get-task-allow");
        // The first 0x71 byte falls in the entitlements blob's magic, so zeroing it leaves that
        // blob unreadable.
        badEntitlements[Array.IndexOf(badEntitlements, (byte)0x71)] = 0;
        Assert.Contains("Error occurred while parsing the app code signature", Patch(Bundle(Player("unreadable signature"), badEntitlements)).Message.ToString());
        Assert.Contains("code signature entitlements section", AndroidApps.Log());

        var ios = Path.Combine(AndroidApps.NewDirectory(), "Game.app");
        // A Frameworks/UnityFramework.framework folder marks an iOS/iPadOS app, which is reported
        // and not patched.
        Directory.CreateDirectory(Path.Combine(ios, "Frameworks", "UnityFramework.framework"));
        Assert.True(Patch(ios).PatchNotFound);
        Assert.Contains("is an iOS/iPadOS application", AndroidApps.Log());

        var locked = Bundle(Player("locked player"));
        // The read-only Frameworks folder makes the write fail. The exception is caught and
        // reported in the result.
        AndroidApps.WhileReadOnly(Path.Combine(locked, "Contents", "Frameworks"), () =>
            Assert.Equal("Patching failed with a caught exception, see log for more information.", Patch(locked).Message?.FormatString));

        var root = Environment.GetEnvironmentVariable("WEB_REQUEST_ROOT");
        // Nothing is expected to listen on port 1, so every request fails. The old value is
        // restored because other tests fetch from the test server.
        Environment.SetEnvironmentVariable("WEB_REQUEST_ROOT", "http://127.0.0.1:1");
        try
        {
            Assert.Contains("WebRequest failed for", Patch(Bundle(Player("offline player"))).Message.ToString());
        }
        finally
        {
            Environment.SetEnvironmentVariable("WEB_REQUEST_ROOT", root);
        }
    }
}
