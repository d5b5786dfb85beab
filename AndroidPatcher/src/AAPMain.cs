/*
 * Patches the Unity native library inside an Android .apk or .aab and writes a new, signed package
 * next to the input. Patch validates the input path and signing settings, then dispatches to the
 * apk or aab routine; each extracts files into a sibling unpack directory, patches libunity.so,
 * boot.config and the manifest, then repacks and signs. Temporary paths are gathered in a list
 * that the finally block deletes when CleanupIntermediateItems is set. An exception becomes an
 * error result, and failures and patch-not-needed outcomes are appended to AAPLogger as a
 * collapsed entry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using static AAPUtilities;

public class AAPMain
{
    /// <summary>
    /// ABI folder names used to build the lib/&lt;abi&gt;/libunity.so entry names extracted from an
    /// apk.
    /// </summary>
    static readonly string[] Architectures =
    {
        "arm64-v8a",
        "armeabi-v7a",
        "x86",
        "x86_64"
    };

    public static PatchResult Patch(AAPContext context, PatchInput input, Action<string,float> onProgress = null)
    {
        PatchResult result = _Patch(context, input, onProgress);
        // Adds the result message as a collapsed entry for errors and for the patch-not-needed
        // case; successful patches log their own final message.
        if (!result.Success || result.PatchNotFound)
            AAPLogger.CreateNewEntry(result.Message, false);
        return result;
    }

    static PatchResult _Patch(AAPContext context, PatchInput input, Action<string,float> onProgress = null)
    {
        List<string> intermediateItems = new List<string>();
        try
        {
            // A null input throws here and is turned into an error result by the catch below.
            if (input == null)
                throw new ArgumentNullException("Patch input has to be valid.");
            if (string.IsNullOrEmpty(input.Path))
                return PatchResult.CreateError("Select an application (.apk or .aab) to patch.");
            // Quotes are stripped before the extension and existence checks, so a path pasted with
            // surrounding quotes is accepted.
            input.Path = input.Path.Trim('"', '\'');
            string extension = Path.GetExtension(input.Path);
            bool isApk = extension.Equals(".apk", StringComparison.OrdinalIgnoreCase);
            bool isAab = extension.Equals(".aab", StringComparison.OrdinalIgnoreCase);
            if (!isApk && !isAab)
                return PatchResult.CreateError("The path '{0}' needs to point to .apk or .aab", input.Path);
            if (!File.Exists(input.Path))
                return PatchResult.CreateError("Invalid path provided. {0} does not exist.", input.Path);
            if (input.SigningInfo == null)
                input.SigningInfo = new SigningInformation();

            // Non-ascii characters paths are not supported by zipalign and apksigner.
            if (!IsASCII(input.Path))
                return PatchResult.CreateError("Path to {0} with non-ASCII characters is not supported.", extension);
            // If keyStore is provided, we also need to verify that we have everything else.
            if (!string.IsNullOrEmpty(input.SigningInfo.keyStore))
            {
                input.SigningInfo.keyStore = input.SigningInfo.keyStore.Trim('"', '\'');
                // With a key store set, a store password or password file, an alias, and an alias
                // password or password file are all required; for example an alias with only
                // keyAliasPasswordFile set passes.
                if ((string.IsNullOrEmpty(input.SigningInfo.keyStorePassword) && string.IsNullOrEmpty(input.SigningInfo.keyStorePasswordFile)) ||
                    (string.IsNullOrEmpty(input.SigningInfo.keyAlias) || (string.IsNullOrEmpty(input.SigningInfo.keyAliasPassword) && string.IsNullOrEmpty(input.SigningInfo.keyAliasPasswordFile))))
                    return PatchResult.CreateError("When using key store to sign patched {0} file, key store password, key alias and key alias password can't be empty.", extension);
            }
            if (isApk)
                return PatchApk(context, input, intermediateItems, onProgress);
            return PatchAab(context, input, intermediateItems, onProgress);
        }
        catch (Exception e)
        {
            AAPLogger.CreateNewEntry("Exception caught during the patching process.");
            AAPLogger.LogAsync(e.ToString());
            AAPLogger.LogAsync("More information on exceptions can be found in the documentation.");
            return PatchResult.CreateError("Patching failed with a caught exception, see log for more information.");
        }
        finally
        {
            // Deletes collected items only when cleanup is requested, whether the patch succeeded,
            // failed or threw; the list is emptied either way.
            if (input != null && input.CleanupIntermediateItems)
            {
                foreach (var item in intermediateItems)
                {
                    if (DeleteFileOrDirectorySafely(item))
                        AAPLogger.LogAsync("Cleaned up {0}", item);
                }
            }
            intermediateItems.Clear();
        }
    }

    /// <summary>
    /// Deletes the directory recursively before recreating it, so files from an earlier run do not
    /// mix with newly extracted ones.
    /// </summary>
    static void ResetDirectory(string path)
    {
        if (Directory.Exists(path))
            Directory.Delete(path, true);
        Directory.CreateDirectory(path);
    }

    static string GetPathForLog(string unpackPath, string path)
    {
        // Skips the unpack directory plus its separator and normalizes to forward slashes; for
        // unpack path C:/out/U (8 characters) and C:/out/U/lib/x86/libunity.so it yields
        // lib/x86/libunity.so. Paths not longer than the cut are returned unchanged.
        int cut = unpackPath.Length + 1;
        return cut < path.Length ? path.Substring(cut).Replace("\\", "/") : path;
    }

    static PatchResult PatchApk(AAPContext context, PatchInput input, List<string> intermediateItems, Action<string,float> onProgress = null)
    {
        // Each progress step opens a new expanded log entry, which collapses the previous one, and
        // reports the formatted message with a fraction from 0 to 1 to the optional callback.
        void Progress(float progress, string formatMessage, params string[] formatArguments)
        {
            AAPLogger.CreateNewEntry(new LogString(formatMessage, formatArguments.Length == 0 ? null : formatArguments.ToList(), null));
            onProgress?.Invoke(string.Format(formatMessage, formatArguments), progress);
        }

        AAPLogger.Clear();
        var apkPath = input.Path;
        // For input game.apk the work directory is UnpackApk_game beside it, the repacked file is
        // game.unaligned.apk and the final output is game.patched.apk.
        var unpackPath = Path.Combine(Path.GetDirectoryName(apkPath), $"UnpackApk_{Path.GetFileNameWithoutExtension(apkPath)}");
        var outputApkPath = Path.ChangeExtension(apkPath, "unaligned.apk");
        var alignedOutputApkPath = Path.ChangeExtension(apkPath, "patched.apk");
        var failResult = PatchResult.CreateError("Patching failed, see log for more information.");
        List<string> modifiedFiles = new List<string>();
        bool patchVersionCode = input.VersionCode > 0;
        ResetDirectory(unpackPath);
        // Earlier outputs are removed up front so a failed step cannot leave a stale file that
        // looks like a fresh result.
        DeleteFile(outputApkPath);
        DeleteFile(alignedOutputApkPath);
        // Only the unpack directory is registered for cleanup here; the patched apk is added only
        // if signing fails.
        intermediateItems.Add(unpackPath);
        Progress(0.25f, "Unzipping '{0}'", "libunity.so");
        // Only the per-ABI libunity.so entries are requested, and the search below picks up
        // whichever of them ended up in the unpack directory.
        if (!UnzipSpecifiedFiles(context, apkPath, unpackPath, Array.ConvertAll(Architectures, a => $"lib/{a}/libunity.so")))
            return failResult;
        string[] unityLibraries = Directory.GetFiles(unpackPath, "libunity.so", SearchOption.AllDirectories);
        if (unityLibraries.Length == 0)
        {
            AAPLogger.LogAsync("No libunity.so found in '{0}', aborting...", unpackPath);
            return failResult;
        }
        // The flag becomes true if any library was patched; every library is still listed as
        // modified and passed to the repack step.
        bool wasPatched = false;
        foreach (var unityLibrary in unityLibraries)
        {
            Progress(0.3f, "Patching '{0}'", GetPathForLog(unpackPath, unityLibrary));
            wasPatched |= PatchSharedLibrary(unityLibrary);
            modifiedFiles.Add(unityLibrary);
        }
        // No library needed patching, so nothing is repacked and the result reports success with
        // PatchNotFound set.
        if (!wasPatched)
            return PatchResult.CreatePatchNotNeeded();
        const string BootConfigRelativePath = "assets/bin/Data/boot.config";
        string bootConfigPath = Path.Combine(unpackPath, BootConfigRelativePath);
        Progress(0.45f, "Patching '{0}'", GetPathForLog(unpackPath, bootConfigPath));
        if (!UnzipSpecifiedFile(context, apkPath, unpackPath, BootConfigRelativePath))
            return failResult;
        // boot.config is listed for repacking only when PatchBootConfig reports a change.
        if (PatchBootConfig(bootConfigPath))
            modifiedFiles.Add(bootConfigPath);
        // The manifest is touched only for a positive VersionCode; a null result from the binary
        // manifest patch counts as failure.
        if (patchVersionCode)
        {
            if (!UnzipSpecifiedFile(context, apkPath, unpackPath, "AndroidManifest.xml"))
                return failResult;
            string manifestPath = Path.Combine(unpackPath, "AndroidManifest.xml");
            if (!File.Exists(manifestPath))
            {
                AAPLogger.LogAsync("Manifest '{0}' is missing", manifestPath);
                return failResult;
            }
            Progress(0.5f, "Patching '{0}'", GetPathForLog(unpackPath, manifestPath));
            AAPLogger.LogAsync("Patching the manifest");
            var manifestBytes = PatchBinaryEncodedAndroidManifest(File.ReadAllBytes(manifestPath), input.VersionCode);
            if (manifestBytes == null)
                return failResult;
            File.WriteAllBytes(manifestPath, manifestBytes);
            modifiedFiles.Add(manifestPath);
        }
        Progress(0.6f, "Packing '{0}' to '{1}", unpackPath, outputApkPath);
        // Registered before repacking so a partially written unaligned apk is also removed on
        // cleanup.
        intermediateItems.Add(outputApkPath);
        List<string> relativeModifiedFiles = new List<string>();
        foreach (var modifiedFile in modifiedFiles)
            relativeModifiedFiles.Add(modifiedFile.Substring(unpackPath.Length + 1).Replace("\\", "/"));
        if (!DuplicateOriginalApkWithReplacements(context, apkPath, outputApkPath, unpackPath, relativeModifiedFiles))
            return failResult;
        Progress(0.7f, "Aligning '{0}' -> '{1}", outputApkPath, alignedOutputApkPath);
        if (!ZipAlign(context, outputApkPath, alignedOutputApkPath))
            return failResult;
        Progress(0.8f, "Signing '{0}", alignedOutputApkPath);
        // On signing failure the aligned apk is marked for cleanup; on success it stays and only
        // the companion .idsig file is marked.
        if (!SignApk(context, alignedOutputApkPath, input.SigningInfo))
        {
            intermediateItems.Add(alignedOutputApkPath);
            return failResult;
        }
        intermediateItems.Add(alignedOutputApkPath + ".idsig");
        AAPLogger.LogAsync("Signing successful");
        Progress(1.0f, "Success");
        AAPLogger.LogAsync("Success, patched apk can be found at '{0}'", alignedOutputApkPath);
        return PatchResult.CreateSuccess(alignedOutputApkPath, input.SigningInfo);
    }

    static PatchResult PatchAab(AAPContext context, PatchInput input, List<string> intermediateItems, Action<string,float> onProgress = null)
    {
        void Progress(float progress, string formatMessage, params string[] formatArguments)
        {
            AAPLogger.CreateNewEntry(new LogString(formatMessage, formatArguments.Length == 0 ? null : formatArguments.ToList(), null));
            onProgress?.Invoke(string.Format(formatMessage, formatArguments), progress);
        }
        AAPLogger.Clear();

        var aabPath = input.Path;
        // For input game.aab the work directory is UnpackAab_game beside it and the output is
        // game.patched.aab, which is never added to the cleanup list.
        var unpackPath = Path.Combine(Path.GetDirectoryName(aabPath), $"UnpackAab_{Path.GetFileNameWithoutExtension(aabPath)}");
        var outputAabPath = Path.ChangeExtension(aabPath, "patched.aab");
        var failResult = PatchResult.CreateError("Patching failed, see log for more information.");
        ResetDirectory(unpackPath);
        DeleteFile(outputAabPath);
        Progress(0.2f, "Unzipping '{0}'", aabPath);
        // Registered before unzipping so a partial extraction is removed too.
        intermediateItems.Add(unpackPath);
        if (!Unzip(context, aabPath, unpackPath))
            return failResult;
        Progress(0.25f, "Searching for libunity.so");
        // Only base/lib is searched; if that folder is missing, GetFiles throws and the catch in
        // _Patch returns an error result.
        string[] unityLibraries = Directory.GetFiles(Path.Combine(unpackPath, "base", "lib"), "libunity.so", SearchOption.AllDirectories);
        if (unityLibraries.Length == 0)
        {
            AAPLogger.LogAsync("No libunity.so found in '{0}', aborting...", unpackPath);
            return failResult;
        }
        bool wasPatched = false;
        foreach (var unityLibrary in unityLibraries)
        {
            Progress(0.3f, "Patching '{0}'", unityLibrary);
            wasPatched |= PatchSharedLibrary(unityLibrary);
        }
        if (!wasPatched)
            return PatchResult.CreatePatchNotNeeded();
        string manifestPath = Path.Combine(unpackPath, "base/manifest/AndroidManifest.xml");
        Progress(0.3f, "Patching '{0}'", manifestPath);
        // Unlike the apk path, the manifest is always patched here, with VersionCode and
        // VersionName passed whatever their values.
        if (!PatchEncodedAndroidManifest(context, Path.GetFullPath(manifestPath), input.VersionCode, input.VersionName))
            return failResult;
        string bootConfigPath = Path.Combine(unpackPath, "base/assets/bin/Data/boot.config");
        Progress(0.4f, "Patching '{0}'", bootConfigPath);
        // The return value is ignored; unlike the apk path there is no modified-file list, since
        // the whole unpack directory is handed to SignWithSignflinger.
        PatchBootConfig(bootConfigPath);
        string metaInfPath = Path.Combine(unpackPath, "META-INF");
        Progress(0.45f, "Deleting {0}", metaInfPath);
        // META-INF is deleted from the unpacked tree before it is packed and signed into the
        // output.
        DeleteDirectory(metaInfPath);
        Progress(0.6f, "Packing '{0}' to '{1}", unpackPath, outputAabPath);
        if (!SignWithSignflinger(context, unpackPath, outputAabPath, input.SigningInfo))
            return failResult;
        AAPLogger.LogAsync("Signing '{0}", outputAabPath);
        AAPLogger.LogAsync("Signing successful");
        Progress(1.0f, "Success");
        AAPLogger.LogAsync("Success, patched aab can be found at '{0}'", outputAabPath);
        return PatchResult.CreateSuccess(outputAabPath, input.SigningInfo);
    }
}
