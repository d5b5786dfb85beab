/*
 * Declares the tool and file locations a patching run reads: a concrete subclass supplies each
 * path, and IsWindows tells callers which platform conventions apply.
 */
using System;
using System.IO;

public abstract class AAPContext
{
    public static string AndroidUserProfileDebugKeyStorePath
    {
        get
        {
            string userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

            // Returns null when no user profile folder is known, so callers must fall back to
            // another key store.
            if (string.IsNullOrEmpty(userProfile))
            {
                return null;
            }

            return Path.GetFullPath(Path.Combine(userProfile, ".android/debug.keystore"));
        }
    }

    public abstract bool IsWindows { get; }
    public abstract string JavaHomeDirectory { get; }

    public abstract string JavaPath { get; }
    public abstract string AndroidDebugKeyStorePath { get; }
    public abstract string ZipToolPath { get; }
    public abstract string ZipAlignPath { get; }
    public abstract string ApkToolJarPath { get; }
    public abstract string ApkSignerPath { get; }
    public abstract string ProtocPath { get; }
    public abstract string ProtocConfigDirectory { get; }
    public abstract string BundleToolJarPath { get; }
    public abstract string AndroidDebugBridgePath { get; }
    public abstract string Aapt2 { get; }
}
