/*
 * Resolves each tool location from one base directory, the streaming assets folder passed in,
 * using fixed relative layouts under Android and Android/SDK. Executables get .exe, and apksigner
 * gets .bat, when the context is marked as Windows.
 */
using System.IO;

public class AAPStandaloneContext : AAPContext
{
    static readonly string Android = "Android";
    static readonly string ExtensionExe = ".exe";
    static readonly string ExtensionBat = ".bat";
    public static readonly string AndroidSdk = $"{Android}/SDK";
    public static readonly string AndroidSdkBuildTools = "build-tools/34.0.0";
    public static readonly string AndroidSdkPlatformTools = "platform-tools";
    public static readonly string Protoc = "protoc-31.1";
    public static readonly string ApkTool = "apktool_2.11.1";
    public static readonly string BundleTool = "bundletool-all-1.17.2";

    /// <summary>
    /// Neither argument is validated; an empty streaming assets directory leaves every path
    /// relative, so it resolves against the current working directory.
    /// </summary>
    public AAPStandaloneContext(string streamingAssetsDirectory, bool isWindows)
    {
        m_StreamingAssetsDirectory = streamingAssetsDirectory;
        m_IsWindows = isWindows;
    }

    /// <summary>
    /// Appends the Windows extension only when one is given and the context is Windows, then joins
    /// with the base directory and makes the path absolute; for example on Windows zipalign becomes
    /// &lt;base&gt;/Android/SDK/build-tools/34.0.0/zipalign.exe. With no base directory the
    /// relative child is returned as is.
    /// </summary>
    string Resolve(string child, string extensionForWindows = null)
    {
        if (!string.IsNullOrEmpty(extensionForWindows) && m_IsWindows)
            child += extensionForWindows;
        if (string.IsNullOrEmpty(m_StreamingAssetsDirectory))
            return child; // There is nothing else we could do
        return Path.GetFullPath(Path.Combine(m_StreamingAssetsDirectory, child));
    }

    public override bool IsWindows => m_IsWindows;
    public override string JavaHomeDirectory => Resolve("Java");
    /// <summary>
    /// Java and jar are built from the Java home directory with Path.Combine and receive no Windows
    /// extension from Resolve.
    /// </summary>
    public override string JavaPath => Path.Combine(JavaHomeDirectory, "bin", "java");
    public override string JarPath => Path.Combine(JavaHomeDirectory, "bin", "jar");
    public override string AndroidDebugKeyStorePath => Resolve($"{Android}/debug.keystore");
    public override string ZipAlignPath => Resolve($"{AndroidSdk}/{AndroidSdkBuildTools}/zipalign", ExtensionExe);
    public override string ApkSignerPath => Resolve($"{AndroidSdk}/{AndroidSdkBuildTools}/apksigner", ExtensionBat);
    public override string SignflingerCliJarPath => Resolve($"{Android}/signflinger-cli.jar");
    public override string ZipflingerCliJarPath => Resolve($"{Android}/zipflinger-cli.jar");
    public override string ProtocPath => Resolve($"{Android}/{Protoc}/bin/protoc", ExtensionExe);
    public override string ProtocConfigDirectory => Resolve($"{Android}/{Protoc}/config");
    public override string BundleToolJarPath => Resolve($"{Android}/{BundleTool}.jar");
    public override string AndroidDebugBridgePath => Resolve($"{AndroidSdk}/{AndroidSdkPlatformTools}/adb", ExtensionExe);
    public override string Aapt2 => Resolve($"{AndroidSdk}/{AndroidSdkBuildTools}/aapt2", ExtensionExe);

    readonly string m_StreamingAssetsDirectory;
    readonly bool m_IsWindows;
}
