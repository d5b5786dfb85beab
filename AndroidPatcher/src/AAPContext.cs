/*
 * Declares where the patcher finds Java, the Android SDK tools, protoc and bundletool, leaving
 * each location to a subclass, plus one shared static helper for the per-user debug key store.
 */
using System;
using System.IO;

public abstract class AAPContext
{
    public abstract bool IsWindows { get; }
    public abstract string JavaHomeDirectory { get; }
    public abstract string JavaPath { get; }
    public abstract string JarPath { get; }
    public abstract string AndroidDebugKeyStorePath { get; }
    public abstract string ZipAlignPath { get; }
    public abstract string ApkSignerPath { get; }
    public abstract string SignflingerCliJarPath { get; }
    public abstract string ZipflingerCliJarPath { get; }
    public abstract string ProtocPath { get; }
    public abstract string ProtocConfigDirectory { get; }
    public abstract string BundleToolJarPath { get; }
    public abstract string AndroidDebugBridgePath { get; }
    public abstract string Aapt2 { get; }

    public static string AndroidUserProfileDebugKeyStorePath
    {
        get
        {
            // Returns null rather than a path when the user profile folder cannot be resolved;
            // whether the key store file exists is not checked here.
            string userProfileDirectory = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            if (string.IsNullOrEmpty(userProfileDirectory))
                return null;
            return Path.GetFullPath(Path.Combine(userProfileDirectory, ".android/debug.keystore"));
        }
    }
}
