/*
 * Drives one patch run for an .apk or .aab. Patch validates the input in _Patch, then PatchApk or
 * PatchAab unpacks the package and patches every libunity.so found. It then rewrites version data
 * and boot.config, repacks, aligns and signs the package, and returns a PatchResult. Each step
 * logs through AAPLogger and reports a fraction to the optional onProgress callback. Paths created
 * along the way go into a shared list that _Patch deletes in its finally block when the input asks
 * for cleanup.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

public class AAPMain
{
    public static PatchResult Patch(AAPContext context, PatchInput input, Action<string, float> onProgress = null)
    {
        PatchResult patchResult = _Patch(context, input, onProgress);

        // Failures and the not-needed case get a closing collapsed entry with the result message;
        // passing false keeps the previous step entry expanded.
        if (!patchResult.Success || patchResult.PatchNotFound)
        {
            AAPLogger.CreateNewEntry(patchResult.Message, false);
        }

        return patchResult;
    }

    static PatchResult _Patch(AAPContext context, PatchInput input, Action<string, float> onProgress = null)
    {
        // Paths appended by PatchApk or PatchAab; the finally block deletes them when cleanup is
        // requested, however the run ends.
        var intermediateItems = new List<string>();

        try
        {
            if (input == null)
            {
                // Thrown rather than returned so the catch below turns it into the generic error
                // result; the finally block then skips cleanup because input is null.
                throw new ArgumentNullException("Patch input has to be valid.");
            }

            if (string.IsNullOrEmpty(input.Path))
            {
                return PatchResult.CreateError("Select an application (.apk or .aab) to patch.");
            }

            // Strips surrounding double or single quotes, e.g. a path pasted as "C:\apps\game.apk"
            // with its quotes becomes C:\apps\game.apk before the extension test.
            input.Path = input.Path.Trim(new[] { '\"', '\'' });
            var inputExtension = Path.GetExtension(input.Path);
            var inputIsApk = inputExtension.Equals(".apk", StringComparison.OrdinalIgnoreCase);
            var inputIsAab = inputExtension.Equals(".aab", StringComparison.OrdinalIgnoreCase);

            if (!inputIsApk && !inputIsAab)
            {
                return PatchResult.CreateError("The path '{0}' needs to point to .apk or .aab", input.Path);
            }

            if (!File.Exists(input.Path))
            {
                return PatchResult.CreateError("Invalid path provided. {0} does not exist.", input.Path);
            }

            // Ensures SigningInfo is not null from here on, since the key store checks and SignApk
            // read its fields.
            input.SigningInfo ??= new SigningInformation();

            if (!AAPUtilities.IsASCII(input.Path))
            {
                return PatchResult.CreateError("Path to {0} with non-ASCII characters is not supported.", inputExtension);
            }

            // An explicit key store needs all three credentials; an empty key store skips this
            // check and goes to SignApk as it is.
            if (!string.IsNullOrEmpty(input.SigningInfo.keyStore))
            {
                input.SigningInfo.keyStore = input.SigningInfo.keyStore.Trim(new[] { '\"', '\'' });

                if (string.IsNullOrEmpty(input.SigningInfo.keyStorePassword)
                    || string.IsNullOrEmpty(input.SigningInfo.keyAlias)
                    || string.IsNullOrEmpty(input.SigningInfo.keyAliasPassword))
                {
                    return PatchResult.CreateError("When using key store to sign patched {0} file, key store password, key alias and key alias password can't be empty.", inputExtension);
                }
            }
            
            if (inputIsApk)
            {
                return PatchApk(context, input, intermediateItems, onProgress);
            }

            return PatchAab(context, input, intermediateItems, onProgress);
        }
        catch (Exception e)
        {
            // Any exception from validation or a patch step lands here and becomes one generic
            // error result, with the exception text logged in its own entry.
            AAPLogger.CreateNewEntry("Exception caught during the patching process.");
            AAPLogger.LogAsync(e.ToString());
            AAPLogger.LogAsync("More information on exceptions can be found in the documentation.");
            return PatchResult.CreateError("Patching failed with a caught exception, see log for more information.");
        }
        finally
        {
            // Runs on every exit path, including early returns and exceptions; only deletions that
            // DeleteFileOrDirectory reports as done are logged.
            if (input != null && input.CleanupIntermediateItems)
            {
                foreach (var intermediateItem in intermediateItems)
                {
                    if (AAPUtilities.DeleteFileOrDirectory(intermediateItem))
                    {
                        AAPLogger.LogAsync("Cleaned up {0}", intermediateItem);
                    }
                }
            }

            intermediateItems.Clear();
        }
    }

    /// <summary>
    /// Removes the folder and its contents if present and recreates it empty, so files from an
    /// earlier run cannot mix into the new unpack.
    /// </summary>
    private static void ResetDirectory(string path)
    {
        if (Directory.Exists(path))
        {
            Directory.Delete(path, true);
        }

        Directory.CreateDirectory(path);
    }
    
    private static PatchResult PatchApk(AAPContext context, PatchInput input, List<string> intermediateItems, Action<string, float> onProgress = null)
    {
        // Each step opens a new expanded log entry, which collapses the previous step's entry, and
        // passes the formatted text and fraction to the callback if one was given.
        void Progress(float progress, string formatMessage, params string[] formatArguments)
        {
            AAPLogger.CreateNewEntry(new LogString(formatMessage, formatArguments.Length == 0 ? null : formatArguments.ToList()), true);
            onProgress?.Invoke(string.Format(formatMessage, formatArguments), progress);
        }
        
        // Drops finished entries from earlier runs; an entry still active stays and is flushed by
        // the first Progress call below.
        AAPLogger.Clear();

        var inputApk = input.Path;
        // Outputs sit next to the input: for C:\apps\game.apk the unpack folder is
        // C:\apps\UnpackApk_game, and ChangeExtension gives C:\apps\game.unaligned.apk and
        // C:\apps\game.patched.apk.
        var unpackDir = Path.Combine(Path.GetDirectoryName(inputApk), "UnpackApk_" + Path.GetFileNameWithoutExtension(inputApk));
        var unalignedApk = Path.ChangeExtension(inputApk, "unaligned.apk");
        var patchedApk = Path.ChangeExtension(inputApk, "patched.apk");

        ResetDirectory(unpackDir);
        AAPUtilities.DeleteFile(unalignedApk);
        AAPUtilities.DeleteFile(patchedApk);

        // One shared result for every failing step below; which step failed is recorded only in
        // the log.
        var error = PatchResult.CreateError("Patching failed, see log for more information.");

        Progress(0.2f, "Unpacking '{0}'", inputApk);
        // Registered before unpacking, so a partly written folder is still removed if Unpack fails
        // or throws.
        intermediateItems.Add(unpackDir);
        if (!AAPUtilities.Unpack(context, inputApk, unpackDir))
        {
            return error;
        }

        // Searches the whole unpacked tree, so every copy of the library in any subfolder is
        // patched.
        var sharedLibraries = Directory.GetFiles(unpackDir, "libunity.so", SearchOption.AllDirectories);

        if (sharedLibraries.Length == 0)
        {
            AAPLogger.LogAsync("No libunity.so found in '{0}', aborting...", unpackDir);
            return error;
        }

        bool patchApplied = false;

        foreach (var sharedLibrary in sharedLibraries)
        {
            Progress(0.3f, "Patching '{0}'", sharedLibrary);
            // The non-short-circuit |= calls PatchSharedLibrary on every file even after one
            // returned true; patchApplied ends true if any call did.
            patchApplied |= AAPUtilities.PatchSharedLibrary(sharedLibrary);
        }

        if (!patchApplied)
        {
            // Nothing changed, so the run stops with a success result flagged PatchNotFound;
            // _Patch still cleans up the unpack folder.
            return PatchResult.CreatePatchNotNeeded();
        }

        var androidManifestYml = Path.Combine(unpackDir, "apktool.yml");
        // apktool.yml gets the requested version values only when unpacking produced it; a failed
        // patch ends the run.
        if (File.Exists(androidManifestYml))
        {
            Progress(0.4f, "Patching '{0}'", androidManifestYml);

            if (!AAPUtilities.PatchApkToolYml(androidManifestYml, input.VersionCode, input.VersionName))
            {
                return error;
            }
        }

        var bootConfig = Path.Combine(unpackDir, "assets/bin/Data/boot.config");
        Progress(0.45f, "Patching '{0}'", bootConfig);
        AAPUtilities.PatchBootConfig(bootConfig);

        Progress(0.5f, "Packing '{0}' to '{1}", unpackDir, unalignedApk);
        // The unaligned package is always intermediate; the patched file is registered only if
        // signing fails, so on success it stays as the output.
        intermediateItems.Add(unalignedApk);
        if (!AAPUtilities.Pack(context, unpackDir, unalignedApk))
        {
            return error;
        }

        Progress(0.7f, "Aligning '{0}' -> '{1}", unalignedApk, patchedApk);
        if (!AAPUtilities.ZipAlign(context, unalignedApk, patchedApk))
        {
            return error;
        }
        
        Progress(0.8f, "Signing '{0}", patchedApk);
        if (!AAPUtilities.SignApk(context, patchedApk, input.SigningInfo))
        {
            // An unsigned patched file is registered for deletion, so no unsigned output is left
            // when cleanup is on.
            intermediateItems.Add(patchedApk);
            return error;
        }
        // On success only the .idsig side file next to the signed output is registered for
        // deletion.
        intermediateItems.Add(patchedApk + ".idsig");
        AAPLogger.LogAsync("Signing successful");

        Progress(1f, "Success");
        AAPLogger.LogAsync("Success, patched apk can be found at '{0}'", patchedApk);
        
        return PatchResult.CreateSuccess(patchedApk, input.SigningInfo);
    }
    /// <summary>
    /// Follows PatchApk's order with bundle-specific steps: the package is unzipped, only base/lib
    /// is searched, and the encoded manifest is patched. META-INF is also deleted before rezipping.
    /// </summary>
    private static PatchResult PatchAab(AAPContext context, PatchInput input, List<string> intermediateItems, Action<string, float> onProgress = null)
    {
        void Progress(float progress, string formatMessage, params string[] formatArguments)
        {
            AAPLogger.CreateNewEntry(new LogString(formatMessage, formatArguments.Length == 0 ? null : formatArguments.ToList()), true);
            onProgress?.Invoke(string.Format(formatMessage, formatArguments), progress);
        }
        
        AAPLogger.Clear();

        var inputFile = input.Path;
        var unpackDirectory = Path.Combine(Path.GetDirectoryName(inputFile), "UnpackAab_" + Path.GetFileNameWithoutExtension(inputFile));
        var unalignedPath = Path.GetFullPath(Path.ChangeExtension(inputFile, "unaligned.aab"));
        var outputPath = Path.ChangeExtension(inputFile, "patched.aab");

        ResetDirectory(unpackDirectory);
        AAPUtilities.DeleteFile(unalignedPath);
        AAPUtilities.DeleteFile(outputPath);
        
        var resetResult = PatchResult.CreateError("Patching failed, see log for more information.");

        Progress(0.2f, "Unzipping '{0}'", inputFile);
        intermediateItems.Add(unpackDirectory);
        if (!AAPUtilities.Unzip(context, inputFile, unpackDirectory))
        {
            return resetResult;
        }

        Progress(0.25f, "Searching for libunity.so");
        var sharedLibraryFolder = Path.Combine(unpackDirectory, "base", "lib");
        // Directory.GetFiles throws DirectoryNotFoundException if base/lib is missing; _Patch
        // catches it and returns the generic error result.
        var sharedLibraries = Directory.GetFiles(sharedLibraryFolder, "libunity.so", SearchOption.AllDirectories);

        if (sharedLibraries.Length == 0)
        {
            AAPLogger.LogAsync("No libunity.so found in '{0}', aborting...", unpackDirectory);
            return resetResult;
        }
        
        bool patchApplied = false;
        
        foreach (var sharedLibrary in sharedLibraries)
        {
            Progress(0.3f, "Patching '{0}'", sharedLibrary);
            patchApplied |= AAPUtilities.PatchSharedLibrary(sharedLibrary);
        }

        if (!patchApplied)
        {
            return PatchResult.CreatePatchNotNeeded();
        }
        
        var androidManifest = Path.Combine(unpackDirectory, "base/manifest/AndroidManifest.xml");
        Progress(0.3f, "Patching '{0}'", androidManifest);
        // Unlike the apk path, this manifest step always runs, and a failure ends the run.
        if (!AAPUtilities.PatchEncodedAndroidManifest(context, Path.GetFullPath(androidManifest), input.VersionCode, input.VersionName))
        {
            return resetResult;
        }
        
        var bootConfig = Path.Combine(unpackDirectory, "base/assets/bin/Data/boot.config");
        Progress(0.4f, "Patching '{0}'", bootConfig);
        AAPUtilities.PatchBootConfig(bootConfig);
        
        var metaInf = Path.Combine(unpackDirectory, "META-INF");
        Progress(0.45f, "Deleting {0}", metaInf);
        // The old META-INF folder is removed so the rezipped bundle is packed without it before
        // SignApk signs it.
        AAPUtilities.DeleteDirectory(metaInf);

        Progress(0.5f, "Zipping '{0}", unpackDirectory);
        if (!AAPUtilities.Zip(context, unpackDirectory, unalignedPath))
        {
            return resetResult;
        }
        intermediateItems.Add(unalignedPath);
        
        Progress(0.7f, "Aligning '{0}' -> '{1}", unalignedPath, outputPath);
        if (!AAPUtilities.ZipAlign(context, unalignedPath, outputPath))
        {
            return resetResult;
        }

        Progress(0.8f, "Signing '{0}", outputPath);
        if (!AAPUtilities.SignApk(context, outputPath, input.SigningInfo))
        {
            intermediateItems.Add(outputPath);
            return resetResult;
        }
        intermediateItems.Add(outputPath + ".idsig");
        AAPLogger.LogAsync("Signing successful");

        Progress(1f, "Success");
        AAPLogger.LogAsync("Success, patched aab can be found at '{0}'", outputPath);
        
        return PatchResult.CreateSuccess(outputPath, input.SigningInfo);
    }
}

/// <summary>
/// Converts manifest files between protoc's binary and text forms of aapt.pb.XmlNode, running
/// protoc in ProtocConfigDirectory so the relative Resources.proto argument resolves there.
/// </summary>
internal class AAPProtoc
{
    internal static bool ProtocDecode(AAPContext context, string inputPath, string outputPath)
    {
        // Reads the binary file at inputPath and writes its text form to outputPath; on a nonzero
        // exit, whatever protoc wrote there is appended to the logged output.
        int exitCode = RunProcess(context, context.ProtocPath, $"--decode=aapt.pb.XmlNode Resources.proto", context.ProtocConfigDirectory, inputPath, outputPath, out var output);

        if (exitCode != 0 && File.Exists(outputPath))
        {
            output += "\n" + File.ReadAllText(outputPath);
        }

        AAPLogger.LogAsync("ExitCode:{0}\n{1}", exitCode.ToString(), output);
        // Only exit code 0 counts as success; the code and output are logged either way.
        return exitCode == 0;
    }

    internal static bool ProtocEncode(AAPContext context, string inputPath, string outputPath)
    {
        // Inverse of ProtocDecode: text from inputPath is encoded to binary at outputPath, with
        // the same logging and success rule.
        int exitCode = RunProcess(context, context.ProtocPath, $"--encode=aapt.pb.XmlNode Resources.proto", context.ProtocConfigDirectory, inputPath, outputPath, out var output);

        if (exitCode != 0 && File.Exists(outputPath))
        {
            output += "\n" + File.ReadAllText(outputPath);
        }

        AAPLogger.LogAsync("ExitCode:{0}\n{1}", exitCode.ToString(), output);
        return exitCode == 0;
    }

    /// <summary>
    /// Protoc needs to parse from <code>stdin</code> and write output to <code>stdout</code>, this requires a bit more args than the normal <see cref="AAPUtilities.RunProcess"/>.
    /// This build a full command line executing protoc with the needed args to parse from <code>stdin</code> and write output to <code>stdout</code>, and calls <see cref="AAPUtilities.RunProcess"/> with that.
    /// This is not a general purpose method, this is specifically for protoc and how it is invoked to convert AndroidManifest.xml to binary xml and back again.
    /// </summary>
    /// <param name="context"></param>
    /// <param name="executable">The executable to run (should be protoc)</param>
    /// <param name="args">The line of protoc <code>--encode</code>/<code>--decode</code> we want to invoke to parse an AndroidManifest.xml</param>
    /// <param name="workingDirectory">The directory to start protoc in</param>
    /// <param name="inputFile">The file protoc will read from <code>stdin</code></param>
    /// <param name="outputFile">The file to write protoc's <code>stdout</code> to</param>
    /// <param name="output">The process output</param>
    /// <returns>The <see cref="Process.ExitCode"/></returns>
    private static int RunProcess(AAPContext context, string executable, string args, string workingDirectory, string inputFile, string outputFile, out string output)
    {
        // protoc needs to read from stdin and write to stdout. Both of these require shell redirection.
        // Want: "path/to/protoc(.exe)" --encode="SomeAwesomeType" < "some awesome file path" > "some other awesome file path"
        // write to substitute protoc.exe with a shell command + redirection operators
        // [Windows, cmd.exe] /c " "path to protoc.exe" <args> < "input" > "output$ "
        // [Linux, bash] -c ' "path to protoc.exe" <args> < "input" > "output" '
        if (context.IsWindows)
        {
            // cmd /c strips the outer quote pair of its command, so the whole line is wrapped once
            // more to keep the quoted executable path and redirections intact.
            args = $"/c \"\"{executable}\" {args} < \"\"\"{inputFile}\"\"\" > \"\"\"{outputFile}\"\"\"\"";
            executable = "cmd";
        }
        else
        {
            // bash -c gets the command in single quotes; each path goes through EscapeForBash so
            // its quotes, backslashes, $ and backticks neither end the quoting nor expand.
            args = $"-c '\"{EscapeForBash(executable)}\" {args} < \"\"\"{EscapeForBash(inputFile)}\"\"\" > \"\"\"{EscapeForBash(outputFile)}\"\"\"'";
            executable = "bash";
        }

        return AAPUtilities.RunProcess(context, executable, args, workingDirectory, out output);
    }

    private static string EscapeForBash(string value)
    {
        // Null and empty strings come back unchanged.
        if (string.IsNullOrEmpty(value))
        {
            return value;
        }

        // Backslashes are doubled first so the backslashes added by later replacements are not
        // doubled again; a single quote becomes '\'' which closes the single-quoted text, adds an
        // escaped quote and reopens it, e.g. it's becomes it'\''s.
        return value
            .Replace("\\", "\\\\")
            .Replace("\"", "\\\"")
            .Replace("$", "\\$")
            .Replace("`", "\\`")
            .Replace("'", "'\\''");
    }
}
