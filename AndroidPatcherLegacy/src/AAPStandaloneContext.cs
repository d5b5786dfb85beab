/*
 * Locates each tool under one root folder given at construction, picking Windows or other file
 * names from the isWindows flag; each property builds a relative path from the shared folder
 * constants and passes it to Resolve.
 */
using System.IO;

public class AAPStandaloneContext : AAPContext
{
    private static readonly string Android = "Android";
    private static readonly string ExtensionExe = ".exe";
    private static readonly string ExtensionBat = ".bat";

    public static readonly string AndroidSdk = Android + "/SDK";
    public static readonly string AndroidSdkBuildTools = "build-tools/34.0.0";
    public static readonly string AndroidSdkPlatformTools = "platform-tools";
    public static readonly string Protoc = "protoc-31.1";
    public static readonly string ApkTool = "apktool_2.11.1";
    public static readonly string BundleTool = "bundletool-all-1.17.2";

    private string m_StreamingAssetsDirectory;
    private bool m_IsWindows;

    public AAPStandaloneContext(string streamingAssetsDirectory, bool isWindows)
    {
        m_StreamingAssetsDirectory = streamingAssetsDirectory;
        m_IsWindows = isWindows;
    }

    /// <summary>
    /// Adds the Windows extension only on Windows, then anchors the path at the root; e.g. with
    /// root C:\SA on Windows, ZipAlignPath is C:\SA\Android\SDK\build-tools\34.0.0\zipalign.exe,
    /// and on Linux with root /sa it is /sa/Android/SDK/build-tools/34.0.0/zipalign.
    /// </summary>
    private string Resolve(string child, string extensionForWindows = null)
    {
        if (!string.IsNullOrEmpty(extensionForWindows) && m_IsWindows)
        {
            child += extensionForWindows;
        }

        // With no root the relative path is returned as it is, so it resolves against the
        // process's current directory.
        if (string.IsNullOrEmpty(m_StreamingAssetsDirectory))
        {
            return child;
        }

        return Path.GetFullPath(Path.Combine(m_StreamingAssetsDirectory, child));
    }

    public override bool IsWindows => m_IsWindows;

    public override string JavaHomeDirectory => Resolve("Java");

    /// <summary>
    /// Built from JavaHomeDirectory without Resolve, so no .exe extension is added on Windows.
    /// </summary>
    public override string JavaPath => Path.Combine(JavaHomeDirectory, "bin", "java");

    public override string AndroidDebugKeyStorePath => Resolve(Android + "/debug.keystore");

    /// <summary>
    /// The tool name itself differs by platform: 7z.exe on Windows, 7za elsewhere.
    /// </summary>
    public override string ZipToolPath => Resolve("ZipTool/" + (m_IsWindows ? "7z" : "7za"), ExtensionExe);

    public override string ZipAlignPath => Resolve(AndroidSdk + "/" + AndroidSdkBuildTools + "/zipalign", ExtensionExe);

    public override string ApkToolJarPath => Resolve(Android + "/" + ApkTool + ".jar");

    /// <summary>
    /// On Windows apksigner gets .bat rather than .exe.
    /// </summary>
    public override string ApkSignerPath => Resolve(AndroidSdk + "/" + AndroidSdkBuildTools + "/apksigner", ExtensionBat);

    public override string ProtocPath => Resolve(Android + "/" + Protoc + "/bin/protoc", ExtensionExe);
    
    public override string ProtocConfigDirectory => Resolve(Android + "/" + Protoc + "/config");

    public override string BundleToolJarPath => Resolve(Android + "/" + BundleTool + ".jar");

    public override string AndroidDebugBridgePath => Resolve(AndroidSdk + "/" + AndroidSdkPlatformTools + "/adb", ExtensionExe);

    /// <summary>
    /// On Windows aapt2 is an executable, like zipalign, adb and protoc.
    /// </summary>
    public override string Aapt2 { get => Resolve(AndroidSdk + "/" + AndroidSdkBuildTools + "/aapt2", ExtensionExe); }
}
