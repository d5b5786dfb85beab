/*
 * End-to-end patch tests on apps built by AndroidApps.Make. They check that the output is signed
 * and that the library text and boot.config key are rewritten. They also cover version fields,
 * signing with a user keystore, rejecting a version code that does not grow, a tool flooding
 * stderr, and apps that need no patch.
 */
using System;
using System.IO;
using System.Linq;
using System.IO.Compression;
using System.Threading.Tasks;
using Xunit;
using static AndroidApps;

public class AndroidPatchTests
{
    [Fact]
    public void PatchApk()
    {
        var dir = NewDirectory();
        // Make defaults to FaultyLibrary and versionCode 5, so the requested 6 is a valid
        // increase.
        var apk = Make(dir, "game.apk");

        var result = AAPMain.Patch(Context, new PatchInput { Path = apk, VersionCode = 6 });

        Assert.True(result.Success && !result.PatchNotFound, Log());
        // The output sits beside the input, with ".patched" inserted before the extension.
        var patched = Path.Combine(dir, "game.patched.apk");
        Assert.Equal(patched, result.Path);
        Assert.Equal(0, Run(BuildTool("apksigner"), "verify", patched).ExitCode);
        // Each of the two argument names keeps its length but has its first character replaced: x
        // becomes 8 and o becomes byte 0xC0. The entry keeps its length as a result.
        Assert.Equal("..8rsdk-pre-init-library..\u00C0verrideMonoSearchPath..", ReadEntry(patched, "lib/arm64-v8a/libunity.so"));
        // The boot.config key gets the same first-character change as the library text.
        Assert.Contains("8rsdk-pre-init-library=libvr.so", ReadEntry(patched, "assets/bin/Data/boot.config"));
        Assert.Contains("versionCode='6'", Run(BuildTool("aapt2"), "dump", "badging", patched).Output);
        // Sorted names show the patcher leaves only the input and output next to the manifest Make
        // wrote, with no working files behind.
        Assert.Equal(new[] { "AndroidManifest.xml", "game.apk", "game.patched.apk" }, Directory.GetFileSystemEntries(dir).Select(Path.GetFileName).Order());
    }

    [Fact]
    public void PatchAab()
    {
        var dir = NewDirectory();
        var aab = Make(dir, "game.aab");

        var result = AAPMain.Patch(Context, new PatchInput { Path = aab, VersionCode = 7, VersionName = "1.1" });

        Assert.True(result.Success && !result.PatchNotFound, Log());
        var patched = Path.Combine(dir, "game.patched.aab");
        // The bundle is checked with jarsigner rather than apksigner, and "jar verified" is its
        // success line.
        Assert.Contains("jar verified", Run(Path.Combine(StreamingAssets, "Java/bin/jarsigner"), "-verify", patched).Output);
        Assert.Equal("..8rsdk-pre-init-library..\u00C0verrideMonoSearchPath..", ReadEntry(patched, "base/lib/arm64-v8a/libunity.so"));
        var manifest = ReadEntry(patched, "base/manifest/AndroidManifest.xml");
        Assert.Contains("versionCode\u001a\u00017", manifest);
        Assert.Contains("versionName\u001a\u00031.1", manifest);
        Assert.DoesNotContain("META-INF/OLD.SF", ZipFile.OpenRead(patched).Entries.Select(e => e.FullName));
    }

    [Fact]
    public void PatchSignsWithTheUsersKeystoreAndPasswordFiles()
    {
        var dir = NewDirectory();
        var keystore = Path.Combine(dir, "mine.jks");
        // Store and key passwords differ, so using the wrong file for either one would make
        // signing fail.
        Assert.Equal(0, Run(Path.Combine(StreamingAssets, "Java/bin/keytool"), "-genkeypair", "-storetype", "JKS", "-keystore", keystore, "-storepass", "store-pw",
            "-alias", "mine", "-keypass", "key-pw", "-keyalg", "RSA", "-dname", "CN=Mine").ExitCode);
        File.WriteAllText(Path.Combine(dir, "store.txt"), "store-pw");
        File.WriteAllText(Path.Combine(dir, "key.txt"), "key-pw");
        var signing = new SigningInformation { keyStore = keystore, keyAlias = "mine",
            keyStorePasswordFile = Path.Combine(dir, "store.txt"), keyAliasPasswordFile = Path.Combine(dir, "key.txt") };

        // Both apps live in the same folder under different names, so their patched outputs do not
        // collide.
        var apk = AAPMain.Patch(Context, new PatchInput { Path = Make(dir, "game.apk"), SigningInfo = signing });
        var aab = AAPMain.Patch(Context, new PatchInput { Path = Make(dir, "game.aab"), SigningInfo = signing });

        Assert.True(apk.Success && aab.Success, Log());
        // --print-certs lists the signer's subject, so finding CN=Mine proves the user's key was
        // used and not a default one.
        Assert.Contains("CN=Mine", Run(BuildTool("apksigner"), "verify", "--print-certs", apk.Path).Output);
        Assert.Contains("CN=Mine", Run(Path.Combine(StreamingAssets, "Java/bin/jarsigner"), "-verify", "-verbose", "-certs", aab.Path).Output);
    }

    [Theory]
    [InlineData("game.apk")]
    [InlineData("game.aab")]
    public void PatchRefusesAVersionCodeNotAboveTheApps(string fileName)
    {
        // 5 equals Make's default version code, and the check requires a strictly greater value
        // for both app types.
        var result = AAPMain.Patch(Context, new PatchInput { Path = Make(NewDirectory(), fileName), VersionCode = 5 });

        Assert.False(result.Success);
        Assert.Contains("New Version Code (5) must be greater than existing Version Code (5).", Log());
    }

    [Fact]
    public void ToolRunsFinishWhenAToolWritesMuchToStderr()
    {
        string output = null;
        // 200000 bytes go to stderr before "done" reaches stdout. The call runs on a task so a
        // hang ends as a timeout instead of blocking the test.
        var run = Task.Run(() => AAPUtilities.RunProcess(Context, "/bin/sh", "-c \"head -c 200000 /dev/zero >&2; echo done\"", "", out output));

        Assert.True(run.Wait(TimeSpan.FromSeconds(30)));
        Assert.Equal(0, run.Result);
        // Only stdout comes back in output; the stderr bytes do not appear in it.
        Assert.Equal("done\n", output);
    }

    [Fact]
    public void PatchIsNotNeededWithoutTheFaultyArguments()
    {
        var dir = NewDirectory();
        // Library text without the argument names means there is nothing to rewrite.
        var result = AAPMain.Patch(Context, new PatchInput { Path = Make(dir, "game.apk", library: "..no arguments here..") });

        Assert.True(result.Success && result.PatchNotFound);
        Assert.Equal("Patch Not Needed", result.Message.FormatString);
        // The result counts as a success, but no patched file is written.
        Assert.False(File.Exists(Path.Combine(dir, "game.patched.apk")));
    }
}
