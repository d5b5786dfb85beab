/*
 * Patches Windows Unity player binaries by looking up their hashes in a remote patch feed. _Patch
 * runs as a coroutine through the Patch wrapper. It resolves the input into UnityPlayer.dll or
 * .exe candidates, validates all of them and downloads two hash lists. Then for each candidate it
 * hashes the file, decides from the lists whether a patch exists, downloads the replacement and
 * swaps it in through a temporary file. Progress and errors leave through AAPLogger entries, the
 * onProgress callback and the caller's PatchResult.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
using WindowsImageTools;
using System.Diagnostics.CodeAnalysis;

public class WindowsPatcher
{
    /// <summary>
    /// When PickedFilePath is set, _Patch resolves it at the start into UnityPlayerLibraryPath for
    /// a file or ApplicationPath for a directory, overwriting the field it matches.
    /// </summary>
    public class PatchInput
    {
        public string PickedFilePath;
        public string ApplicationPath;
        public string UnityPlayerLibraryPath;
    }

    /// <summary>
    /// list.txt and patched_list.txt sit directly under this base. Each patched binary lives in a
    /// subfolder named after the original file's SHA-1.
    /// </summary>
    public const string kUnityPatchesUrl = "https://security-patches.vendor.example/patch-feed/winplayers/";

    /// <summary>
    /// Marks the result as failed and logs its message as an entry flagged false. An empty argument
    /// array is passed on as null rather than as an empty list.
    /// </summary>
    static void Error(PatchResult result, string formatMessage, params string[] formatArguments)
    {
        result.SetError(formatMessage, formatArguments.Length == 0 ? null : formatArguments.ToList());
        AAPLogger.CreateNewEntry(result.Message, false);
    }

    /// <summary>
    /// Logs a step entry flagged true, unlike Error's false, then reports the fraction through
    /// onProgress if one was given.
    /// </summary>
    static void Progress(Action<float> onProgress, float progress, string formatMessage, params string[] formatArguments)
    {
        AAPLogger.CreateNewEntry(new LogString(formatMessage, formatArguments.Length == 0 ? null : formatArguments.ToList(), null), true);
        onProgress?.Invoke(progress);
    }

    public static IEnumerator Patch(PatchInput input, PatchResult result, Action<float> onProgress = null)
    {
        // Exceptions escaping _Patch are logged and end the coroutine, but the wrapper never
        // touches result, so it keeps whatever state _Patch last set.
        return PatchHelpers.TryCatchEnumerator(_Patch(input, result, onProgress));
    }

    static bool PathContainsInvalidChars(string path)
    {
        return path.IndexOfAny(Path.GetInvalidPathChars()) >= 0;
    }

    static IEnumerator _Patch(PatchInput input, PatchResult result, Action<float> onProgress = null)
    {
        // A picked path that exists as neither a file nor a directory stops with an error before
        // anything else runs. An empty one leaves the other input fields as they were.
        if(!string.IsNullOrEmpty(input.PickedFilePath))
        {
            if (File.Exists(input.PickedFilePath))
            {
                input.UnityPlayerLibraryPath = input.PickedFilePath;
            }
            else if (Directory.Exists(input.PickedFilePath))
            {
                input.ApplicationPath = input.PickedFilePath;
            }
            else
            {
                Error(result, "No UnityPlayers found at path '{0}'", input.PickedFilePath);
                yield break;
            }
        }

        // Find the library files
        List<string> unityPlayerFiles = new List<string>();

        // An explicit library path takes priority over ApplicationPath. If both are empty, the
        // list stays empty, and the run still downloads the lists before ending as
        // patch-not-needed.
        if (!string.IsNullOrEmpty(input.UnityPlayerLibraryPath))
        {
            // A path containing any character from Path.GetInvalidPathChars is rejected before
            // File.Exists is asked about it.
            if (PathContainsInvalidChars(input.UnityPlayerLibraryPath) || !File.Exists(input.UnityPlayerLibraryPath))
            {
                Error(result, "No UnityPlayers found at path '{0}'", input.UnityPlayerLibraryPath);
                yield break;
            }

            // If the selected file is a valid UnityPlayer.dll file, use it as the library file.
            if (string.Equals(Path.GetExtension(input.UnityPlayerLibraryPath), ".dll", StringComparison.OrdinalIgnoreCase))
            {
                unityPlayerFiles.Add(input.UnityPlayerLibraryPath);
            }
            else
            {
                // If the selected file is not a UnityPlayer.dll file, which means it might be an unpacked win app's executable file, check if there is a "UnityPlayer.dll" file in the same directory. If there is, use it as the library file.
                string possibleUnityPlayerFilePath = Path.Combine(Path.GetDirectoryName(input.UnityPlayerLibraryPath), "UnityPlayer.dll");
                // When no sibling exists, the chosen file itself is kept. An .exe is then hashed
                // as an executable, while any other extension is rejected by the validation loop.
                if (File.Exists(possibleUnityPlayerFilePath))
                {
                    unityPlayerFiles.Add(possibleUnityPlayerFilePath);
                }
                else
                {
                    unityPlayerFiles.Add(input.UnityPlayerLibraryPath);
                }
            }
        }
        // If the TextField is empty, the user is attempting to drag and drop a folder or .bat file.
        else if (!string.IsNullOrEmpty(input.ApplicationPath))
        {
            // The directory search fills the list in place; an empty result is reported as no
            // players found.
            FindUnityPlayerFiles(unityPlayerFiles, input.ApplicationPath);
            if (unityPlayerFiles.Count == 0)
            {
                Error(result, "No UnityPlayers found at path '{0}'", input.ApplicationPath);
                yield break;
            }
        }

        // Every candidate is checked before any network traffic, and a single bad name or
        // extension aborts the whole run.
        foreach (string filePath in unityPlayerFiles)
        {
            Progress(onProgress, 0.05f, "Validating file path '{0}'", filePath);
            // Verify the chosen file.
            bool isDllFile = string.Equals(Path.GetExtension(filePath), ".dll", StringComparison.OrdinalIgnoreCase);
            bool isExeFile = string.Equals(Path.GetExtension(filePath), ".exe", StringComparison.OrdinalIgnoreCase);

            // A .dll must be named UnityPlayer.dll, ignoring case, so e.g. GameAssembly.dll is
            // refused.
            if (isDllFile && !string.Equals(Path.GetFileName(filePath), "UnityPlayer.dll", StringComparison.OrdinalIgnoreCase))
            {
                Error(result, "Invalid file name. File name should be {0}", "UnityPlayer.dll");
                yield break;
            }

            if (!isDllFile && !isExeFile)
            {
                Error(result, "Invalid file extension. File extension should be '{0}' or '{1}'.", ".dll", ".exe");
                yield break;
            }
        }

        // A hash found in list.txt gets a patch downloaded. patched_list.txt is consulted only
        // when list.txt has no match, and a hit there is reported as already patched.
        const string unPatchedListUrl = kUnityPatchesUrl + "list.txt";
        const string patchedListUrl = kUnityPatchesUrl + "patched_list.txt";

        Progress(onProgress, 0.1f, "Downloading patch needed list file {0}", unPatchedListUrl);
        Progress(onProgress, 0.1f, "Downloading patched list file {0}", patchedListUrl);

        string unPatchedListFile;
        string patchedListFile;
        // Both lists download at the same time and the loop waits for both. Each request is
        // disposed by its own using block.
        using (UnityWebRequest webRequest = UnityWebRequest.Get(unPatchedListUrl))
        using (UnityWebRequest webRequestPatchedList = UnityWebRequest.Get(patchedListUrl))
        {
            // Request and wait for the desired page
            var op = webRequest.SendWebRequest();
            var opPatchedList = webRequestPatchedList.SendWebRequest();
            while (!op.isDone || !opPatchedList.isDone)
            {
                //progress calculation
                onProgress?.Invoke(Mathf.Lerp(0.10f, 0.20f, (op.progress + opPatchedList.progress) * 0.5f));
                yield return null;
            }

            // Either request failing aborts the run before any file is touched.
            if (webRequest.result != UnityWebRequest.Result.Success)
            {
                Error(result, "WebRequest was not successful (Url: '{0}'). Please check your internet connection and try again. Error: {1}", unPatchedListUrl, webRequest.error);
                yield break;
            }

            if (webRequestPatchedList.result != UnityWebRequest.Result.Success)
            {
                Error(result, "WebRequest was not successful (Url: '{0}'). Please check your internet connection and try again. Error: {1}", patchedListUrl, webRequestPatchedList.error);
                yield break;
            }

            unPatchedListFile = webRequest.downloadHandler.text;
            patchedListFile = webRequestPatchedList.downloadHandler.text;
        }

        // Stays false when every candidate is skipped, which makes the final result
        // patch-not-needed instead of success.
        bool patchApplied = false;
        // Files are patched one after another. An error on a later file leaves earlier files
        // already replaced while the result reports failure.
        for (int i = 0; i < unityPlayerFiles.Count; ++i)
        {
            string filePath = unityPlayerFiles[i];
            // Each file gets an equal slice of the 0.20 to 1.0 range, and the last argument places
            // the step inside that slice: 0.10 hashing, 0.30 lookup, 0.50 to 0.70 download, 0.80
            // writing, 0.90 done or skipped.
            Progress(onProgress, CalculateProgress(.20f, 1f, i, unityPlayerFiles.Count, 0.10f), "Computing UnityPlayer library hash for {0}.", filePath);
            string sha1 = string.Empty;
            bool isExeFile = string.Equals(Path.GetExtension(filePath), ".exe", StringComparison.OrdinalIgnoreCase);

            // Calculate the hash of the chosen file.
            try
            {
                // The hash routine is chosen by extension. Any result other than Ok means the file
                // is not treated as a UnityPlayer, and it is skipped rather than failing the run.
                if ((isExeFile ? WindowsImageHelper.HashUnityPlayerExecutable(filePath, out sha1) : WindowsImageHelper.HashUnityPlayerDll(filePath, out sha1)) != WindowsImageError.Ok)
                {
                    Progress(onProgress, CalculateProgress(.20f, 1f, i, unityPlayerFiles.Count, 0.90f), "'{0}' is not a UnityPlayer executable, skipping.", filePath);
                    continue;
                }

                AAPLogger.LogAsync("UnityPlayer library hash: {0}.", sha1);
            }
            catch (IOException)
            {
                // An IOException while hashing ends the whole run with a file-specific error. Any
                // other exception is logged and gets a generic message.
                Error(result, "File '{0}' could not be opened", filePath);
                yield break;
            }
            catch(Exception exception)
            {
                AAPLogger.CreateExceptionEntry(exception);
                result.SetError("Patching failed with a caught exception, see log for more information.");
                yield break;
            }

            Progress(onProgress, CalculateProgress(.20f, 1f, i, unityPlayerFiles.Count, 0.30f), "Searching patch list file for hash value '{0}'", sha1);
            // A hash with no match in either list is skipped as having no patch available.
            if (!FindSha1ValueInListFile(unPatchedListFile, sha1))
            {
                if (FindSha1ValueInListFile(patchedListFile, sha1))
                {
                    Progress(onProgress, CalculateProgress(.20f, 1f, i, unityPlayerFiles.Count, 0.90f), "{0} is already patched.", filePath);
                    continue;
                }

                Progress(onProgress, CalculateProgress(.20f, 1f, i, unityPlayerFiles.Count, 0.90f), "Patch hash not found. A patch is not available for the specified {0}", filePath);
                continue;
            }

            AAPLogger.LogAsync("Patch hash value found. A patch is available for the specified {0}.", Path.GetFileName(filePath));

            // The replacement name keeps the original's extension in lower case, e.g. hash abc1
            // with extension .DLL maps to kUnityPatchesUrl + abc1/UnityPlayerP.dll.
            string url = $"{kUnityPatchesUrl}{sha1}/UnityPlayerP{Path.GetExtension(filePath).ToLower()}";

            Progress(onProgress, CalculateProgress(.20f, 1f, i, unityPlayerFiles.Count, 0.50f), "Downloading patched file '{0}'", url);

            // Download the patched file.
            byte[] patchedFile = null;
            using (UnityWebRequest webRequest = UnityWebRequest.Get(url))
            {
                // Request and wait for the desired page
                var op = webRequest.SendWebRequest();
                // Download progress fills 0.50 to 0.70 of this file's slice.
                while (!op.isDone)
                {
                    //progress calculation
                    onProgress?.Invoke(CalculateProgress(.20f, 1f, i, unityPlayerFiles.Count, Mathf.Lerp(0.50f, 0.70f, op.progress)));
                    yield return null;
                }

                if (webRequest.result != UnityWebRequest.Result.Success)
                {
                    Error(result, "WebRequest was not successful (Url: '{0}'). Please check your internet connection and try again. Error: {1}", url, webRequest.error);
                    yield break;
                }

                // The downloaded bytes stay in memory and are written to disk only after the
                // executable step has succeeded.
                patchedFile = webRequest.downloadHandler.data;
            }
            AAPLogger.LogAsync("Download successful. File size: {0}", patchedFile.Length.ToString());

            Progress(onProgress, CalculateProgress(.20f, 1f, i, unityPlayerFiles.Count, 0.80f), "Writing patched file content to path '{0}'", filePath);

            try
            {
                if (isExeFile)
                {
                    // For an .exe, the downloaded data is passed by ref together with the target
                    // path, so the bytes written below may differ from what was downloaded. A
                    // result other than Ok logs the error's own message and arguments and aborts
                    // the run.
                    var updatePatchError = WindowsImageHelper.UpdatePatchUsingTargetExecutableData(filePath, ref patchedFile, url);

                    if (updatePatchError != WindowsImageError.Ok)
                    {
                        Error(result, "Error occurred while patching UnityPlayer executable {0}", filePath);
                        AAPLogger.LogAsync(updatePatchError.Message, updatePatchError.FormatArguments);
                        yield break;
                    }
                }

                // Make the temp file in the same directory so that it's in the AV exclude list (does not work across directory and drive bounds).
                string tempPath;
                // The stream is disposed before File.Replace runs, so the temp file is complete
                // and closed when it takes the original's place. The null argument means no backup
                // copy is kept.
                using (var tempStream = GetTempFileIn(Path.GetDirectoryName(filePath), out tempPath))
                {
                    tempStream.Write(patchedFile);
                }

                // Swap the new file content with the original file content preventing any data loss.
                File.Replace(tempPath, filePath, null);
            }
            catch(Exception exception)
            {
                AAPLogger.CreateExceptionEntry(exception);
                result.SetError("Patching failed with a caught exception, see log for more information.");
                yield break;
            }

            Progress(onProgress, CalculateProgress(.20f, 1f, i, unityPlayerFiles.Count, 0.90f), "Success");
            AAPLogger.LogAsync("Success, patched file can be found at {0}", filePath);
            patchApplied = true;
        }

        // The path reported on success is the library path when one was set, otherwise the
        // application folder.
        if (patchApplied)
        {
            result.SetSuccess(string.IsNullOrEmpty(input.UnityPlayerLibraryPath) ? input.ApplicationPath : input.UnityPlayerLibraryPath, null, !patchApplied);
        }
        else
        {
            // Reached whenever no file was written, including when every candidate was skipped or
            // already patched.
            result.SetPatchNotNeeded();
        }
    }

    /// <param name="start">The starting progress value</param>
    /// <param name="end">The ending progress value</param>
    /// <param name="current">The current index</param>
    /// <param name="count">The total number of iterations</param>
    /// <param name="part">The progress of the current element between start and end</param>
    private static float CalculateProgress(float start, float end, int current, int count, float part)
    {
        // Example: start 0.2, end 1, count 2, current 1, part 0.5 gives a slice of 0.6 to 1.0 and
        // a result of 0.8. count is never 0 here because every caller runs inside a non-empty
        // loop.
        float currentStartProgressPart = start + ((end - start) / count * current);
        float currentEndProgressPart = start + ((end - start) / count * (current + 1));
        return currentStartProgressPart + ((currentEndProgressPart - currentStartProgressPart) * part);
    }

    /// <summary>
    /// Fills unityPlayerFiles by trying, in order: UnityPlayer.dll directly in the folder, then
    /// UnityPlayer.dll in each subfolder of arm64, x64 and x86, then every top-level .exe. Each
    /// later step runs only when the earlier ones found nothing.
    /// </summary>
    private static void FindUnityPlayerFiles(List<string> unityPlayerFiles, string applicationFolder)
    {
        // If the user selected an executable (or a shortcut), the executable is in the same folder as UnityPlayer.dll.
        if (PathContainsInvalidChars(applicationFolder)) return;
        string unityPlayerFilePath = Path.Combine(applicationFolder, "UnityPlayer.dll");
        if (File.Exists(unityPlayerFilePath))
        {
            unityPlayerFiles.Add(unityPlayerFilePath);
        }
        else if (Directory.Exists(applicationFolder))
        {
            // Old Mono backends have UnityPlayer.dlls in arch-specific folders, search them
            string[] architectures = new string[]
            {
                "arm64",
                "x64",
                "x86"
            };

            for (int index = 0; index < architectures.Length; index++)
            {
                string[] architectureFolders = Array.Empty<string>();
                try
                {
                    // A missing or unreadable architecture folder throws here. The exception is
                    // swallowed and the next architecture is tried.
                    architectureFolders = Directory.GetDirectories(Path.Combine(applicationFolder, architectures[index]));
                }
                catch
                {
                    continue;
                }

                for (int folderIndex = 0; folderIndex < architectureFolders.Length; folderIndex++)
                {
                    // Search every folder inside each architecture folder
                    string mayBePlayerFile = Path.Combine(applicationFolder, architectures[index], architectureFolders[folderIndex], "UnityPlayer.dll");
                    if (File.Exists(mayBePlayerFile))
                        unityPlayerFiles.Add(mayBePlayerFile);
                }
            }

            // Executables are a fallback used only when no UnityPlayer.dll turned up. Each one is
            // later hashed as an executable and skipped if it is not a player.
            if (unityPlayerFiles.Count == 0)
            {
                // Search for any executables in the provided win app folder. Player executables should
                // be in the same folder of "UnityPlayer.dll".
                string[] executables = Array.Empty<string>();
                try
                {
                    executables = Directory.GetFiles(applicationFolder, "*.exe", SearchOption.TopDirectoryOnly);
                }
                finally
                {
                    foreach (var executable in executables)
                        unityPlayerFiles.Add(executable);
                }
            }
        }
    }

    /// <summary>
    /// Loops until a random name in the directory can be newly created, then returns the open
    /// stream and its path. The caller owns the stream and must dispose it.
    /// </summary>
    static FileStream GetTempFileIn(string directory, out string path)
    {
        FileStream tempStream;
        while (true)
        {
            path = Path.Combine(directory, Path.GetRandomFileName());
            try
            {
                // CreateNew throws IOException if the name already exists, which sends the loop
                // round for another random name. FileShare.None keeps others out until the stream
                // is closed.
                tempStream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            }
            catch (IOException)
            {
                continue;
            }
            break;
        }
        return tempStream;
    }

    private static bool FindSha1ValueInListFile(string file, string sha1Value)
    {
        // A plain substring search over the whole downloaded text, with no line splitting or case
        // folding.
        return file.Contains(sha1Value);
    }
}
