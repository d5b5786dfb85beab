/*
 * Helpers for the Android tests. They build .apk and .aab files by linking a manifest with aapt2
 * and zipping the result with a library and a boot.config. They also run the SDK and Java tools
 * from StreamingAssets with JAVA_HOME set, read archive entries back, lock folders, and flatten
 * the patcher's log. Parallel test runs are turned off for the whole assembly. Tests here change
 * process-wide state such as environment variables, Console.Out and the shared log.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Makes test apps with the tools that stubs/setup.sh lays out, and runs those tools.
/// </summary>
static class AndroidApps
{
    /// <summary>
    /// Found once by walking up from the test binaries, so every path below hangs off the folder
    /// that holds Security.slnx.
    /// </summary>
    public static readonly string Root = FindRoot();
    public static readonly string StreamingAssets = Path.Combine(Root, "Assets", "StreamingAssets");
    /// <summary>
    /// An expression-bodied property, so each read builds a new context over StreamingAssets.
    /// </summary>
    public static AAPStandaloneContext Context => new AAPStandaloneContext(StreamingAssets, false);
    public static string BuildTool(string name) => Path.Combine(StreamingAssets, "Android/SDK/build-tools/34.0.0", name);
    public const string FaultyLibrary = "..xrsdk-pre-init-library..overrideMonoSearchPath..";

    static string FindRoot()
    {
        // Each pass steps one folder up. If no ancestor holds the file, GetDirectoryName
        // eventually returns null and Path.Combine throws.
        var dir = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "Security.slnx")))
            dir = Path.GetDirectoryName(dir);
        return dir;
    }

    public static string NewDirectory() => Directory.CreateTempSubdirectory("security-test").FullName;

    public static (int ExitCode, string Output) Run(string file, params string[] args)
    {
        // Both streams are redirected, so the returned Output holds all of stdout followed by all
        // of stderr, not interleaved.
        var info = new ProcessStartInfo(file) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var arg in args)
            info.ArgumentList.Add(arg);
        // Set per process, so the Java-based tools use the JDK bundled under StreamingAssets
        // rather than whatever the machine has.
        info.Environment["JAVA_HOME"] = Path.Combine(StreamingAssets, "Java");
        using var process = Process.Start(info);
        var output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output);
    }

    /// <summary>
    /// Links a manifest with aapt2 (binary for an .apk, proto for an .aab) and adds libunity.so
    /// (stored) and boot.config; an .aab gets the bundle layout under base/ and an old META-INF.
    /// </summary>
    public static string Make(string dir, string fileName, string library = FaultyLibrary, int versionCode = 5)
    {
        // Only the extension decides the layout; any name not ending in .aab gets the plain .apk
        // layout.
        bool bundle = fileName.EndsWith(".aab");
        // The manifest stays in dir after the call, which is why PatchApk expects
        // AndroidManifest.xml among the folder's entries.
        File.WriteAllText(Path.Combine(dir, "AndroidManifest.xml"),
            "<manifest xmlns:android=\"http://schemas.android.com/apk/res/android\" package=\"com.example.game\" " +
            $"android:versionCode=\"{versionCode}\" android:versionName=\"1.0\"><uses-sdk android:minSdkVersion=\"22\" " +
            "android:targetSdkVersion=\"29\"/><application android:label=\"Game\" android:hasCode=\"false\"/></manifest>");
        var linked = Path.Combine(dir, "linked.zip");
        // --proto-format is appended only for bundles, so the same manifest comes out as binary
        // XML for an .apk and as protobuf for an .aab.
        var link = Run(BuildTool("aapt2"), new[] { "link", "-o", linked, "-I", "/usr/share/android-framework-res/framework-res.apk",
            "--manifest", Path.Combine(dir, "AndroidManifest.xml") }.Concat(bundle ? new[] { "--proto-format" } : new string[0]).ToArray());
        // The tool output is the failure message, so a broken SDK layout shows aapt2's own error.
        Assert.True(link.ExitCode == 0, link.Output);

        var path = Path.Combine(dir, fileName);
        string prefix = bundle ? "base/" : "";
        using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
        {
            using (var linkedZip = ZipFile.OpenRead(linked))
                foreach (var entry in linkedZip.Entries)
                {
                    // Uses entry.Name, the bare file name. In a bundle the manifest moves to
                    // base/manifest/ and every other linked file goes straight under base/.
                    var name = !bundle ? entry.Name : entry.Name == "AndroidManifest.xml" ? "base/manifest/AndroidManifest.xml" : "base/" + entry.Name;
                    using var from = entry.Open();
                    using var to = zip.CreateEntry(name).Open();
                    from.CopyTo(to);
                }
            void Add(string name, string text, CompressionLevel level = CompressionLevel.Optimal)
            {
                using var stream = zip.CreateEntry(name, level).Open();
                // ASCII encoding, so any non-ASCII character in library or text would be written
                // as '?'.
                stream.Write(Encoding.ASCII.GetBytes(text));
            }
            // Stored without compression, so the library text sits in the archive as raw bytes.
            Add(prefix + "lib/arm64-v8a/libunity.so", library, CompressionLevel.NoCompression);
            Add(prefix + "assets/bin/Data/boot.config", "gfx-enable-jobs=1\nxrsdk-pre-init-library=libvr.so\n");
            if (bundle)
                Add("META-INF/OLD.SF", "stale signature");
        }
        // The intermediate archive is removed, leaving only the manifest and the app in dir.
        File.Delete(linked);
        return path;
    }

    public static string ReadEntry(string archive, string name)
    {
        using var zip = ZipFile.OpenRead(archive);
        using var reader = new StreamReader(zip.GetEntry(name).Open(), Encoding.Latin1);
        return reader.ReadToEnd();
    }

    /// <summary>
    /// Runs the action while the folder takes no new entries, as one the user may not write to
    /// (the tests run as root, which file permissions do not stop).
    /// </summary>
    public static void WhileReadOnly(string dir, Action action)
    {
        // The lock must succeed or the test stops here, before the action runs.
        Assert.Equal(0, Run("chattr", "+i", dir).ExitCode);
        try
        {
            action();
        }
        finally
        {
            // Unlocked in finally, so a failing action does not leave an immutable temp folder;
            // this exit code is not checked.
            Run("chattr", "-i", dir);
        }
    }

    /// <summary>Every entry and message of the patcher's log, as text.</summary>
    public static string Log() => string.Join("\n", AAPLogger.GetEntries(true).SelectMany(e => new[] { e.Name.ToString() }.Concat(e.Messages.Select(m => m.ToString()))));
}
