/*
 * Checks that Patch turns bad input into user messages. The cases are an empty path, a non-app
 * extension, a missing file, and signing details that have a keystore and alias but no passwords.
 * The app files are never built with the real tools.
 */
using System.IO;
using Xunit;

public class AndroidPatchInputTests
{
    [Fact]
    public void PatchRejectsBadInputBeforeAnyToolRuns()
    {
        // The context points at the temp folder, where none of the build tools live.
        var context = new AAPStandaloneContext(Path.GetTempPath(), false);
        var dir = Directory.CreateTempSubdirectory().FullName;
        string Message(PatchInput input) => AAPMain.Patch(context, input).Message.ToString();

        Assert.Contains("Select an application (.apk or .aab) to patch.", Message(new PatchInput { Path = "" }));
        var txt = Path.Combine(dir, "notes.txt");
        // notes.txt is never created, yet the extension message is expected, so the extension
        // check comes before the existence check.
        Assert.Contains($"The path '{txt}' needs to point to .apk or .aab", Message(new PatchInput { Path = txt }));
        var missing = Path.Combine(dir, "missing.apk");
        Assert.Contains($"Invalid path provided. {missing} does not exist.", Message(new PatchInput { Path = missing }));

        var apk = Path.Combine(dir, "game.apk");
        // An empty file passes the existence check; its content is never needed because the
        // signing check fails first.
        File.WriteAllText(apk, "");
        // Neither password nor password file is set, which triggers the empty-field message.
        var signing = new SigningInformation { keyStore = "my.keystore", keyAlias = "key" };
        var result = AAPMain.Patch(context, new PatchInput { Path = apk, SigningInfo = signing });
        Assert.False(result.Success);
        Assert.Contains("key store password, key alias and key alias password can't be empty", result.Message.ToString());
    }
}
