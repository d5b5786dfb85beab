/*
 * Patches the Unity player library of a macOS app. It resolves a bundle path and a library path
 * from the input and hashes the library. It checks the hash against two remote lists, downloads
 * the matching replacement and swaps it in through a temporary file. It then patches boot.config
 * and, when the app allows it, re-signs the bundle. Patch wraps the _Patch coroutine so that
 * exceptions are recorded instead of thrown, and the caller must pump the enumerator. Every
 * outcome goes into the shared PatchResult and the log, and the path helpers set the result before
 * they return false.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityApplicationPatcher.MacOS;
using UnityEngine;
using UnityEngine.Networking;
using Debug = UnityEngine.Debug;

/// <summary>
/// Perform the patching of a UnityPlayer.dylib inside an application bundle on macOS
/// </summary>
public class MacPatcher
{
    /// <summary>
    /// UnityPlayer.dylib patches URL
    /// </summary>
    const string kUnityPatchesUrl = "https://security-patches.example/PATCHES_CHANNEL_ID/macplayers/";

    /// <summary>
    /// Default UnityPlayer library file name
    /// </summary>
    const string kUnityPlayerFilename = "UnityPlayer.dylib";

    /// <summary>
    /// UnityPlayer.dylib ID for a dedicated server app
    /// </summary>
    const string kServerIdDylibPath = "@executable_path/UnityPlayer.dylib";

    /// <summary>
    /// UnityPlayer.dylib ID for an app bundle
    /// </summary>
    const string kAppBundleIdDylibPath = "@executable_path/../Frameworks/UnityPlayer.dylib";

    /// <summary>
    /// A string that is appended to the server application path if it is passed without bundle path
    /// </summary>
    const string kServerPostfix = "_server";

    /// <summary>
    /// Only one path drives a run: _Patch takes PickedFilePath first, then ApplicationPath, then
    /// UnityPlayerLibraryPath. AllowStandaloneLibrary admits a library outside any recognised
    /// bundle, which then gets an empty bundle path.
    /// </summary>
    public class PatchInput
    {
        public string PickedFilePath;
        public string ApplicationPath;
        public string UnityPlayerLibraryPath;
        public bool AllowStandaloneLibrary;
        public bool SkipSigning;
    }

    /// <summary>
    /// Checks if the specified app is an iOS/iPadOS build,
    /// which does not have a UnityPlayer library and cannot be patched.
    /// </summary>
    static bool IsProbablyAnIosApp(string bundlePath)
    {
        // && binds tighter than ||, so the Wrapper subfolders are listed only when Wrapper exists.
        // A UnityFramework.framework directly under Frameworks, or under any subfolder of Wrapper,
        // counts as a match.
        return Directory.Exists(Path.Combine(bundlePath, "Frameworks", "UnityFramework.framework")) ||
            Directory.Exists(Path.Combine(bundlePath, "Wrapper"))
                    && Directory.GetDirectories(Path.Combine(bundlePath, "Wrapper")).Any(
                        directory => Directory.Exists(Path.Combine(directory, "Frameworks", "UnityFramework.framework")));
    }

    static void Error(PatchResult result, string formatMessage, params string[] formatArguments)
    {
        // An empty argument list is passed as null rather than as an empty list, and the logged
        // text is the message the result has just formatted.
        result.SetError(formatMessage, formatArguments.Length == 0 ? null : formatArguments.ToList());
        AAPLogger.CreateNewEntry(result.Message, false);
    }

    static void Progress(Action<float> onProgress, float progress, string formatMessage, params string[] formatArguments)
    {
        // The step is logged before the callback fires, so the log line and the bar value for a
        // step appear together.
        AAPLogger.CreateNewEntry(new LogString(formatMessage, formatArguments.Length == 0? null: formatArguments.ToList()), true);
        if (onProgress != null)
            onProgress(progress);
    }

    public static IEnumerator Patch(PatchInput input, PatchResult result, Action<float> onProgress = null)
    {
        // Record exceptions, so that they will not propagate into the caller
        return PatchHelpers.TryCatchEnumerator(_Patch(input, result, onProgress));
    }

    static IEnumerator _Patch(PatchInput input, PatchResult result, Action<float> onProgress = null)
    {
        string statusPath;
        if (!string.IsNullOrEmpty(input.PickedFilePath))
        {
            statusPath = input.PickedFilePath;
        }
        else if (!string.IsNullOrEmpty(input.ApplicationPath))
        {
            statusPath = input.ApplicationPath;
        }
        else if (!string.IsNullOrEmpty(input.UnityPlayerLibraryPath))
        {
            statusPath = input.UnityPlayerLibraryPath;
        }
        else
        {
            // An iterator body runs only on the first MoveNext, so this exception surfaces inside
            // the wrapped enumerator rather than when Patch is called.
            throw new ArgumentException("All input paths were null or empty", nameof(input));
        }

        Progress(onProgress, 0.1f, "Validating the app: {0}.", statusPath);

        string bundlePath;
        string dylibPath;
        bool isDedicatedServerApp;
        bool isSingleExecutable;
        if (!string.IsNullOrEmpty(input.PickedFilePath))
        {
            // A picked .dylib, or any other existing file such as a bundle's main executable, is
            // treated as the library to patch; anything else, typically a .app folder, is treated
            // as the bundle.
            if (string.Equals(Path.GetExtension(input.PickedFilePath), ".dylib", StringComparison.OrdinalIgnoreCase))
            {
                dylibPath = input.PickedFilePath;
                if (!GetApplicationBundlePathFromDylibPath(result, dylibPath, input.AllowStandaloneLibrary,
                    out bundlePath, out isDedicatedServerApp, out isSingleExecutable))
                    yield break;
            }
            else if (File.Exists(input.PickedFilePath))
            {
                dylibPath = input.PickedFilePath;
                if (!GetApplicationBundlePathFromDylibPath(result, dylibPath, input.AllowStandaloneLibrary,
                    out bundlePath, out isDedicatedServerApp, out isSingleExecutable))
                    yield break;
            }
            else
            {
                bundlePath = input.PickedFilePath;
                if (!GetDylibPathFromApplicationBundlePath(result, onProgress, bundlePath,
                    out dylibPath, out isDedicatedServerApp, out isSingleExecutable))
                    yield break;
            }
        }
        else if (!string.IsNullOrEmpty(input.ApplicationPath))
        {
            bundlePath = input.ApplicationPath;
            if (!GetDylibPathFromApplicationBundlePath(result, onProgress, bundlePath,
                out dylibPath, out isDedicatedServerApp, out isSingleExecutable))
                yield break;
        }
        else
        {
            dylibPath = input.UnityPlayerLibraryPath;
            if (!GetApplicationBundlePathFromDylibPath(result, dylibPath, input.AllowStandaloneLibrary,
                out bundlePath, out isDedicatedServerApp, out isSingleExecutable))
                yield break;
        }

        // Determine whether we must perform manual signing after patching, because it's not possible
        // to sign hardened runtime apps with a disable-library-validation entitlement using an Apple Development identity.
        bool requiresManualSigning = false;
        // A server app, or a library with no bundle, skips the signature check, and
        // requiresManualSigning then stays false.
        if (!isDedicatedServerApp && !string.IsNullOrEmpty(bundlePath))
        {
            var error = MachOHelper.GetSigningInfo(bundlePath, out var codeSigned, out var loadsModifiedLibraries);
            if (error != SigningError.Ok)
            {
                Error(result, "Error occurred while parsing the app code signature");
                AAPLogger.LogAsync(error.FormatMessage, error.FormatArguments);
                yield break;
            }
            // Example: a signed app whose signature does not cover modified libraries gives
            // codeSigned true and loadsModifiedLibraries false, so requiresManualSigning is true.
            // Automatic signing later becomes a warning.
            requiresManualSigning = codeSigned && !loadsModifiedLibraries;
        }

        // Determine the selected architecture
        Progress(onProgress, 0.13f, "Determining the UnityPlayer library architecture for {0}.", dylibPath);
        var architecture = MachOHelper.GetUnityPlayerArchitecture(dylibPath);
        if (architecture == null)
        {
            Error(result, "Architecture could not be determined for {0}.", dylibPath);
            yield break;
        }

        AAPLogger.LogAsync("Determined architecture: {0}.", architecture);

        // Very quickly hash the UnityPlayer into a buffer
        Progress(onProgress, 0.14f, "Computing UnityPlayer library hash for {0}.", dylibPath);
        // The hash is the key for both remote lists and forms part of the download folder name.
        var hashError = MachOHasher.HashUnityPlayerDylib(dylibPath, out var hash);
        if (hashError != SigningError.Ok)
        {
            Error(result, "Error occurred while hashing UnityPlayer library {0}", dylibPath);
            AAPLogger.LogAsync(hashError.FormatMessage, hashError.FormatArguments);
            yield break;
        }
        AAPLogger.LogAsync("UnityPlayer library hash: {0}.", hash);

        string patchListUrl = kUnityPatchesUrl + "list.txt";
        string patchedListUrl = kUnityPatchesUrl + "patched_list.txt";

        string patchList = null;
        string patchedList = null;

        // Download list.txt and patched_list.txt
        Progress(onProgress, 0.20f, "Downloading patched list file {0}", patchListUrl);
        using (var webRequest = UnityWebRequest.Get(patchListUrl))
        {
            using (var webRequestPatchedList = UnityWebRequest.Get(patchedListUrl))
            {
                // Will use the accumulated progress of both requests
                var asyncOperation = webRequest.SendWebRequest();
                var asyncOperationPatchedList = webRequestPatchedList.SendWebRequest();
                // Both downloads run at once and the bar shows their average. With both at half
                // progress, 0.20 + 0.19 × 0.5 gives 0.295.
                while (!asyncOperation.isDone || !asyncOperationPatchedList.isDone)
                {
                    onProgress?.Invoke(Mathf.Lerp(0.20f, 0.39f, 0.5f * (asyncOperation.progress + asyncOperationPatchedList.progress)));
                    // No yield return asyncOperation in the while body. This would prevent the loop from exiting
                    // when one of the requests completes, and leaving the second one spinning for a long time.
                    yield return null;
                }

                // When both requests fail, only the list.txt error is reported.
                if (webRequest.result != UnityWebRequest.Result.Success)
                {
                    Error(result, "WebRequest failed for {0}. Please check your internet connection and try again. Error: {1}.", patchListUrl, webRequest.error);
                    yield break;
                }
                else if (webRequestPatchedList.result != UnityWebRequest.Result.Success)
                {
                    Error(result, "WebRequest failed for {0}. Please check your internet connection and try again. Error: {1}.", patchedListUrl, webRequestPatchedList.error);
                    yield break;
                }

                patchList = webRequest.downloadHandler.text;
                patchedList = webRequestPatchedList.downloadHandler.text;
            }
        }

        Progress(onProgress, 0.40f, "Searching patch list file for hash value '{0}'", hash);
        // Search for the UnityPlayer hash in the patched_list.txt
        if (patchedList.Contains(hash))
        {
            Progress(onProgress, 1.0f, "The app {0} has been already successfully patched.", statusPath);
            result.SetPatchNotNeeded();
            yield break;
        }

        if (!patchList.Contains(hash))
        {
            Progress(onProgress, 1.0f, "Patch hash not found. A patch is not available for the specified {0}", dylibPath);
            // A hash that is in neither list is reported through SetSuccess with its flag set, not
            // as an error.
            result.SetSuccess(statusPath, null, true);
            yield break;
        }

        AAPLogger.LogAsync("Patch hash value found. A patch is available for the specified {0}.", dylibPath);

        // Download the binary file into memory
        string url = kUnityPatchesUrl + hash + "/UnityPlayerP.dylib";
        // A single executable downloads UnityPlayerP, with no extension, in place of
        // UnityPlayerP.dylib.
        if (isSingleExecutable)
            url = kUnityPatchesUrl + hash + "/UnityPlayerP";

        byte[] bytes = null;
        Progress(onProgress, 0.50f, "Downloading patched library {0}.", url);
        using (var webRequest = UnityWebRequest.Get(url))
        {
            var asyncOperation = webRequest.SendWebRequest();
            while (!asyncOperation.isDone)
            {
                yield return null;
                // The yield comes before the update, so the bar follows the request from 0.50 to
                // 0.90; half progress gives 0.70.
                onProgress?.Invoke(Mathf.Lerp(0.50f,0.90f, asyncOperation.progress));
            }

            if (webRequest.result != UnityWebRequest.Result.Success)
            {
                Error(result, "WebRequest failed for {0}. Please check your internet connection and try again. Error: {1}.", url, webRequest.error);
                yield break;
            }

            bytes = webRequest.downloadHandler.data;
        }
        AAPLogger.LogAsync("Download successful. File size: {0}", bytes.Length.ToString());

        if (!string.IsNullOrEmpty(bundlePath))
        {
            // App bundles keep Data under Contents/Resources, while server apps keep it in the
            // bundle folder itself. For example, /Apps/Game.app gives
            // /Apps/Game.app/Contents/Resources/Data/boot.config.
            string bootConfigPath = bundlePath +"/"+ (isDedicatedServerApp? "" : "Contents/Resources") + "/Data/boot.config";
            Progress(onProgress, 0.91f, "Patching '{0}'", bootConfigPath);
            AAPUtilities.PatchBootConfig(bootConfigPath);
        }
        else
        {
            AAPLogger.CreateWarningEntry("Skipping boot.config file patching because the application folder was not found");
        }


        // Write bytes to the disk
        Progress(onProgress, 0.92f, "Writing patched library to {0}.", dylibPath);
        try
        {
            string path;
            // The download goes to a uniquely named file in the library's own folder. Only then
            // does File.Replace move it over the library, so an interrupted write does not leave a
            // partial file at the library path.
            using (var outputStream = GetTempFileStream(Path.GetDirectoryName(dylibPath), out path))
            {
                outputStream.Write(bytes);
            }

            File.Replace(path, dylibPath, null);
            // A single executable is the app's main binary, so user and group execute bits are
            // added to the new file.
            if (isSingleExecutable)
                Posix.AddExecutePermission(dylibPath);
        }
        catch (Exception e)
        {
            // Exceptions from the write or the replace become a result error instead of escaping
            // the coroutine.
            AAPLogger.CreateExceptionEntry(e);
            result.SetError("Patching failed with a caught exception, see log for more information.");
            yield break;
        }

        // Perform code signing only if it's not a dedicated server app.
        // No need to sign a dedicated server app because UnityPlayer.dylib inside it is unsigned, although it doesn't hurt
        // to re-sign it. We don't apply a signature to the UnityPlayer.dylib after patching for dedicated server apps, and
        // system will not let it be loaded if a signature is applied.
        if (!isDedicatedServerApp && !string.IsNullOrEmpty(bundlePath))
        {
            // SkipSigning takes precedence over requiresManualSigning, and both only log a
            // warning.
            if (input.SkipSigning)
            {
                AAPLogger.CreateWarningEntry("Singing of the app '{0}' has been skipped. The app should be signed manually, otherwise it will not run.", bundlePath);
            }
            else if (requiresManualSigning)
            {
                AAPLogger.CreateWarningEntry("The app '{0}' uses hardened runtime and doesn't contain '{1}' entitlement. The app should be signed manually, otherwise it will not run.",
                    bundlePath, "com.apple.security.cs.disable-library-validation");
            }
            else
            {
                Progress(onProgress, 0.94f, "Signing the app {0}.", bundlePath);
                var error = new BundleSigner(bundlePath).Sign(SignFlags.SkipMachORediscovery | SignFlags.UseUnityTeamIdentity);
                // A signing failure is only a warning; the run still ends in SetSuccess.
                if (error != SigningError.Ok)
                {
                    AAPLogger.CreateWarningEntry("An error occurred while signing the app '{0}'. Signing was aborted. The app should be signed manually, otherwise it will not run.", bundlePath);
                    AAPLogger.LogAsync(error.FormatMessage, error.FormatArguments);
                }
            }
        }

        Progress(onProgress, 1.0f, "Success");
        AAPLogger.LogAsync("Patched UnityPlayer library can be found at {0}.", dylibPath);
        result.SetSuccess(statusPath);
    }

    /// <summary>
    /// Opens a unique temporary file for output
    /// </summary>
    static FileStream GetTempFileStream(string directory, out string path)
    {
        // CreateNew throws IOException when the random name already exists, so the loop retries
        // with a new name. Exception types other than IOException escape to the caller's catch.
        while (true)
        {
            path = Path.Combine(directory, Path.GetRandomFileName());
            try
            {
                return new FileStream(path, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException)
            {
                continue;
            }
        }
    }

    /// <summary>
    /// Works out the bundle from a library or executable path, using the library's recorded install
    /// name and the folder names above it. It returns false only after setting an error. A false
    /// result means the path is missing, is a wrongly named .dylib, or is an unrecognised library
    /// when standalone libraries are not allowed.
    /// </summary>
    static bool GetApplicationBundlePathFromDylibPath(PatchResult result, string dylibPath, bool allowStandaloneLibrary,
        out string bundlePath, out bool isDedicatedServerApp, out bool isSingleExecutable)
    {
        bundlePath = null;
        isDedicatedServerApp = false;
        isSingleExecutable = false;

        if (!PatchHelpers.FileOrDirectoryExists(dylibPath))
        {
            Error(result, "Invalid path provided. {0} does not exist.", dylibPath);
            return false;
        }

        // Only a .dylib must carry the exact player file name. A file without that extension goes
        // on to the executable checks.
        if (String.Equals(Path.GetExtension(dylibPath), ".dylib", StringComparison.OrdinalIgnoreCase) &&
            Path.GetFileName(dylibPath) != kUnityPlayerFilename)
        {
            Error(result, "Invalid file name. File name should be {0}", kUnityPlayerFilename);
            return false;
        }

        string idDylibPath = MachOHelper.GetIdDylibPath(dylibPath);
        // This stays the library's own folder for a server library, whose install name points
        // beside the executable.
        string bundleCandidate = Path.GetDirectoryName(dylibPath);

        bool isServerDylibPath = idDylibPath == kServerIdDylibPath;
        bool isBundleDylibPath = false;

        var parentDirectory = Path.GetDirectoryName(dylibPath);
        var parentOfParentDirectory = parentDirectory == null? null : Path.GetDirectoryName(parentDirectory);
        if (parentDirectory != null && parentOfParentDirectory != null)
        {
            string lastPathComponent = Path.GetFileName(parentDirectory);
            string parentOfParentLastPathComponent = Path.GetFileName(parentOfParentDirectory);

            if (idDylibPath == kAppBundleIdDylibPath)
            {
                // If the UnityPlayer.dylib point to the application bundle
                // .../<some>.app/Contents/Frameworks/UnityPlayer.dylib
                //                  ~~~~~~~~~~~~~^^^^^^^

                if (String.Equals(lastPathComponent, "Frameworks", StringComparison.OrdinalIgnoreCase) &&
                    String.Equals(parentOfParentLastPathComponent, "Contents", StringComparison.OrdinalIgnoreCase))
                {
                    isBundleDylibPath = true;
                    // Example: /Apps/Game.app/Contents/Frameworks/UnityPlayer.dylib has parent
                    // Frameworks and grandparent Contents, so the bundle is /Apps/Game.app.
                    bundleCandidate = Path.GetDirectoryName(parentOfParentDirectory);
                }
            }
            else if (!String.Equals(Path.GetExtension(dylibPath), ".dylib", StringComparison.OrdinalIgnoreCase) &&
                String.Equals(lastPathComponent, "MacOS", StringComparison.OrdinalIgnoreCase) &&
                String.Equals(parentOfParentLastPathComponent, "Contents", StringComparison.OrdinalIgnoreCase))
            {
                // Maybe the UnityPlayer.dylib was dragged on top of a single executable
                // or the patcher was invoked on a single executable file
                // .../<some>.app/Contents/MacOS/<name>
                //                  ~~~~~~~~~~~^^^^^

                isBundleDylibPath = true;
                isSingleExecutable = true;
                bundleCandidate = Path.GetDirectoryName(parentOfParentDirectory);

                // Now let's actually check the executable name
                var bundleExecutable = MachOHelper.GetBundleExecutablePath(bundleCandidate);
                // Without a declared executable the path is not treated as a bundle, and it passes
                // later only if standalone libraries are allowed.
                if (bundleExecutable == null)
                {
                    // No executable is defined, this is not an application bundle
                    isBundleDylibPath = false;
                }
                else if (!string.Equals(bundleExecutable, dylibPath, StringComparison.Ordinal))
                {
                    // A mismatch only warns; the picked file is still patched and the bundle is
                    // still used.
                    AAPLogger.CreateWarningEntry("The specified executable '{0}' does not match the executable defined in the app bundle '{1}'.", dylibPath, bundleExecutable);
                }
            }
        }

        if (!isBundleDylibPath && allowStandaloneLibrary)
        {
            // Outside a recognised bundle, a file without a .dylib extension is still handled as
            // an executable, which selects the UnityPlayerP download.
            isSingleExecutable = !String.Equals(Path.GetExtension(dylibPath), ".dylib", StringComparison.OrdinalIgnoreCase);
        }

        if (!(isServerDylibPath || isBundleDylibPath || allowStandaloneLibrary))
        {
            Error(result, "{0} is an unrecognized {1} and patching is not supported.", dylibPath, kUnityPlayerFilename);
            return false;
        }

        // A standalone library gets an empty bundle path. That empty path later skips the
        // signature check, the boot.config patching and the signing.
        bundlePath = isBundleDylibPath || isServerDylibPath? bundleCandidate : string.Empty;
        isDedicatedServerApp = isServerDylibPath;
        return true;
    }

    /// <summary>
    /// Probes the bundle in a fixed order: Contents/Frameworks, which must not carry the server
    /// install name; the bundle root, which must carry it; the bundle's declared executable; and
    /// finally the iOS check.
    /// </summary>
    static bool GetDylibPathFromApplicationBundlePath(PatchResult result, Action<float> onProgress, string bundlePath, out string dylibPath, out bool isDedicatedServerApp, out bool isSingleExecutable)
    {
        // Set before any check, so a missing-library error names the Contents/Frameworks location.
        dylibPath = Path.Combine(bundlePath, "Contents", "Frameworks", kUnityPlayerFilename);
        isDedicatedServerApp = false;
        isSingleExecutable = false;

        if (!PatchHelpers.FileOrDirectoryExists(bundlePath))
        {
            Error(result, "Invalid path provided. {0} does not exist.", bundlePath);
            return false;
        }

        if (File.Exists(dylibPath))
        {
            if (MachOHelper.GetIdDylibPath(dylibPath) == kServerIdDylibPath)
            {
                Error(result, "{0} is an unrecognized {1} and patching is not supported.", kUnityPlayerFilename, kUnityPlayerFilename);
                return false;
            }
            return true;
        }
        var serverDylibPath = Path.Combine(bundlePath, kUnityPlayerFilename);
        if (File.Exists(serverDylibPath))
        {
            dylibPath = serverDylibPath;
            if (MachOHelper.GetIdDylibPath(dylibPath) != kServerIdDylibPath)
            {
                Error(result, "{0} is an unrecognized {1} and patching is not supported.", kUnityPlayerFilename, kUnityPlayerFilename);
                return false;
            }
            isDedicatedServerApp = true;
            return true;
        }
        var singleExecutablePath = MachOHelper.GetBundleExecutablePath(bundlePath);
        if (singleExecutablePath != null && File.Exists(singleExecutablePath))
        {
            dylibPath = singleExecutablePath;
            isSingleExecutable = true;
            return true;
        }

        // Final check for iOS/iPadOS
        if (IsProbablyAnIosApp(bundlePath))
        {
            // This returns false with PatchNotNeeded set, so the coroutine stops without recording
            // an error.
            Progress(onProgress, 1f, "{0} is an iOS/iPadOS application and does not need to be patched.", bundlePath);
            result.SetPatchNotNeeded();
        }
        else
        {
            Error(result, "UnityPlayer library '{0}' not found.", dylibPath);
        }
        return false;
    }
}
