using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

/// <summary>
/// Various utilities used by Android Application Patcher (AAP).
/// </summary>
public class AAPUtilities
{
    private static readonly string FaultyCmdLineArg = "xrsdk-pre-init-library";
    private static readonly string FaultyMonoCmdLineArg = "overrideMonoSearchPath";

    /// <summary>
    /// Same length as the faulty argument with only the first character changed, so byte offsets in
    /// the patched file stay the same.
    /// </summary>
    private static readonly string ReplacementCmdLineArg = "8" + FaultyCmdLineArg.Substring(1);

    public class RunInfo
    {
        /// <summary>
        /// The path to the executable to be run.
        /// </summary>
        public string Executable { get; }

        /// <summary>
        /// The arguments to pass on the command line to the executable.
        /// </summary>
        public string Arguments { get; }

        /// <summary>
        /// The working directory the executable will start in.
        /// </summary>
        public string WorkingDirectory { get; set; }

        /// <summary>
        /// The environment variables to use when starting the process.  All environment variables will be inherited from AAP unless a value is
        /// provided here.
        /// </summary>
        public Dictionary<string, string> EnvironmentVariables { get; set; }

        /// <summary>
        /// Determines if the log entry for running a process is logged.  This entry includes the full command line invocation.
        /// </summary>
        public bool Logging { get; set; }

        public RunInfo(string executable, string arguments)
        {
            Logging = true;
            Executable = executable;
            Arguments = arguments;
            EnvironmentVariables = new Dictionary<string, string>();
        }
    }

    /// <summary>
    /// Run the specified executable with the specified args, and working directory, and return all output to stdout, and stderr in
    /// the output parameters.
    /// </summary>
    /// <param name="context">Patcher context</param>
    /// <param name="executable">The executable file to run.</param>
    /// <param name="args">The arguments to pass.</param>
    /// <param name="workingDirectory">The working directory.</param>
    /// <param name="output">The output from the executable.</param>
    /// <returns>The return code.</returns>
    public static int RunProcess(AAPContext context, string executable, string args, string workingDirectory, out string output)
    {
        return RunProcess(context, new RunInfo(executable, args) { WorkingDirectory = workingDirectory, Logging = true }, out output);
    }

    /// <summary>
    /// Run the specified executable and return all output to stdout, and stderr in the output parameters.
    /// </summary>
    /// <param name="context">Patcher context</param>
    /// <param name="info">Information about the process to be run.</param>
    /// <param name="output">The output from the executable.</param>
    /// <returns>The return code.</returns>
    public static int RunProcess(AAPContext context, RunInfo info, out string output)
    {
        using (new TimeCaptureLog())
        {
            if (info.Logging)
            {
                if (!string.IsNullOrEmpty(info.WorkingDirectory))
                {
                    AAPLogger.LogAsync("Working Directory: {0}", info.WorkingDirectory);
                }

                AAPLogger.LogAsync($"{info.Executable} {info.Arguments}");
            }

            var processStartInfo = CreateProcessStartInfo(context, info.Executable, info.Arguments, info.WorkingDirectory);

            // Caller-supplied variables are applied after CreateProcessStartInfo, so they take
            // precedence over PATH and JAVA_HOME.
            foreach (var entry in info.EnvironmentVariables)
            {
                processStartInfo.EnvironmentVariables[entry.Key] = entry.Value;
            }

            using (var p = new Process { StartInfo = processStartInfo })
            {
                try
                {
                    p.Start();

                    // Closing the redirected stdin gives the tool end-of-input, so it cannot block
                    // waiting for console input.
                    p.StandardInput.Close();

                    // Stderr is drained in the background while stdout is read, so a child that
                    // fills the stderr pipe before closing stdout cannot block both sides.
                    var stderrTask = p.StandardError.ReadToEndAsync();
                    var stdout = p.StandardOutput.ReadToEnd();
                    var stderr = stderrTask.Result;

                    // The timeout only starts after both streams hit end-of-file, so it bounds the
                    // wait for exit, not the total run time.
                    const int TimeoutMs = 5000;
                    if (!p.WaitForExit(TimeoutMs))
                    {
                        var psi = p.StartInfo;
                        output = string.Format("{0} {1} failed to exit in {2} ms.", psi.FileName, psi.Arguments, TimeoutMs);
                        return -1;
                    }

                    output = string.Empty;
                    // On failure both streams are returned, stderr first; on success only stdout
                    // is returned and stderr is dropped.
                    if (p.ExitCode != 0)
                    {
                        output = $"StdErr:\n{stderr}\nStdOut:\n{stdout}";
                    }
                    else
                    {
                        output = stdout;
                    }

                    return p.ExitCode;
                }
                catch (Exception ex)
                {
                    // Failures to start, such as a missing executable, come back as -1 with the
                    // exception text instead of being thrown.
                    output = ex.ToString();
                    return -1;
                }
            }
        }
    }

    /// <summary>
    /// Setup a ProcessStartInfo with the correct environment variables.
    /// </summary>
    /// <param name="context">Context object.</param>
    /// <param name="executable">The executable file to run.</param>
    /// <param name="args">The arguments to pass.</param>
    /// <param name="workingDirectory">The working directory.</param>
    /// <returns>The process start information that will be used to start a process via Process.Start .</returns>
    internal static ProcessStartInfo CreateProcessStartInfo(AAPContext context, string executable, string args, string workingDirectory)
    {
        var psi = new ProcessStartInfo {
            FileName = executable,
            Arguments = args,
            UseShellExecute = false,
            CreateNoWindow = true,

            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };

        if (!string.IsNullOrEmpty(workingDirectory))
        {
            psi.WorkingDirectory = workingDirectory;
        }

        // Make sure the PATH variable also includes JAVA_HOME/bin.
        // The platform's list separator is appended to PATH, after the inherited PATH.
        // Entries in RunInfo.EnvironmentVariables are applied later and can override PATH and
        // JAVA_HOME.
        psi.EnvironmentVariables["PATH"] = Environment.GetEnvironmentVariable("PATH") + Path.PathSeparator + context.JavaHomeDirectory + "/bin";
        psi.EnvironmentVariables["JAVA_HOME"] = context.JavaHomeDirectory;

        return psi;
    }

    /// <summary>
    /// Unzip the specified ZIP file into the output directory.
    /// </summary>
    /// <param name="context">Patcher context</param>
    /// <param name="path">The path to the ZIP file.</param>
    /// <param name="output">The destination extract directory.</param>
    /// <param name="relativePath">The relative path to the file to be extracted from the .zip file.</param>
    /// <returns>True if the files are unzipped.</returns>
    public static bool UnzipSpecifiedFile(AAPContext context, string path, string output, string relativePath)
    {
        return UnzipSpecifiedFiles(context, path, output, new string[] { relativePath });
    }

    /// <summary>
    /// Unzip the specified ZIP file into the output directory.
    /// </summary>
    /// <param name="context">Patcher context</param>
    /// <param name="path">The path to the ZIP file.</param>
    /// <param name="output">The destination extract directory.</param>
    /// <param name="relativePaths">The relative paths to the file to be extracted from the .zip file.</param>
    /// <returns>True if the files are unzipped.</returns>
    public static bool UnzipSpecifiedFiles(AAPContext context, string path, string output, IEnumerable<string> relativePaths)
    {
        // The path passed to later executables need to be full paths, and work
        // properly, even when the working directory is change via RunProcess.
        path = Path.GetFullPath(path);

        var workingDirectory = output;
        // Entries are joined with spaces and not quoted, so a relative path that contains a space
        // splits into separate arguments.
        var relativePathsString = string.Join(" ", relativePaths);
        var result = RunProcess(context, context.JarPath, $"-x -f \"{path}\" {relativePathsString}", workingDirectory, out string runOutput);
        AAPLogger.LogAsync("ExitCode:{0}\n{1}", result.ToString(), runOutput);
        return result == 0;
    }

    /// <summary>
    /// Unzip the specified ZIP file into the output directory.
    /// </summary>
    /// <param name="context">Patcher context</param>
    /// <param name="path">The path to the ZIP file.</param>
    /// <param name="output">The destination extract directory.</param>
    /// <returns>True if the file is unzipped.</returns>
    public static bool Unzip(AAPContext context, string path, string output)
    {
        Directory.CreateDirectory(output);

        // The path passed to later executables need to be full paths, and work
        // properly, even when the working directory is change via RunProcess.
        path = Path.GetFullPath(path);

        var result = RunProcess(context, context.JarPath, $"xf \"{path}\"", output, out string runOutput);
        AAPLogger.LogAsync("ExitCode:{0}\n{1}", result.ToString(), runOutput);
        return result == 0;
    }

    public static int UpdateArchiveWithFiles(AAPContext context, string apkPath, string workingDirectory, IReadOnlyList<string> files, out string result)
    {
        var args = new List<string>();
        args.Add($"-jar \"{context.ZipflingerCliJarPath}\"");
        args.Add($"\"{apkPath}\"");
        // File names are passed unquoted, relative to workingDirectory.
        args.AddRange(files);

        var runInfo = new RunInfo(context.JavaPath, string.Join(" ", args)) { WorkingDirectory = workingDirectory, Logging = true };
        return RunProcess(context, runInfo, out result);
    }

    internal static bool DuplicateOriginalApkWithReplacements(AAPContext context, string srcApkPath, string dstApkPath, string workingDirectory, IReadOnlyList<string> filesToReplace)
    {
        // The destination is overwritten even when there is nothing to replace, so the call always
        // yields a plain copy in that case.
        File.Copy(srcApkPath, dstApkPath, true);

        // appropriately update the entries in the original apk that need updating.
        if (filesToReplace.Count > 0)
        {
            // The path passed to later executables need to be full paths, and work
            // properly, even when the working directory is change via RunProcess.
            dstApkPath = Path.GetFullPath(dstApkPath);

            var exitCode = UpdateArchiveWithFiles(context, dstApkPath, workingDirectory, filesToReplace, out string output);
            AAPLogger.LogAsync("ExitCode:{0}\n{1}", exitCode.ToString(), output);

            return exitCode == 0;
        }

        return true;
    }

    /// <summary>
    /// Patch the boot.config file if it exists and requires patching.
    /// </summary>
    /// <param name="path">Path to a boot.config to patch.</param>
    /// <returns>True if patching was successful.</returns>
    public static bool PatchBootConfig(string path)
    {
        if (!File.Exists(path))
        {
            AAPLogger.LogAsync("Boot Config '{0}', doesn't exist, skipping.", path);
            return false;
        }

        var bootConfigContent = File.ReadAllText(path);

        // Returns false both when the file is missing and when it needs no change, so false does
        // not mean an error here.
        if (!bootConfigContent.Contains(FaultyCmdLineArg))
        {
            AAPLogger.LogAsync("Boot Config '{0}' didn't contain faulty command line argument, skipping.", path);
            return false;
        }

        bootConfigContent = bootConfigContent.Replace(FaultyCmdLineArg, ReplacementCmdLineArg);
        File.WriteAllText(path, bootConfigContent);
        return true;
    }

    /// <summary>
    /// Patch the specified shared library replacing the faulty command line options on Unity 2017.4.x.
    /// The faulty command line options are 'xrsdk-pre-init-library' and 'overrideMonoSearchPath'.  The first character of each occurrence
    /// is replaced with '8' for 'xrsdk-pre-init-library' and with the byte 0xC0 for 'overrideMonoSearchPath'.
    /// </summary>
    /// <param name="path">The path to the shared library to patch.</param>
    /// <returns>True if the faulty the option was patched.</returns>
    internal static bool PatchSharedLibrary(string path)
    {
        AAPLogger.LogAsync("Patching '{0}'", path);
        var libBytes = File.ReadAllBytes(path);

        // Both searches run on the same buffer in place, and each overwrites only the first byte
        // of every match, so the file length is unchanged.
        var patchedXrsdk = PatchCmdLineArg(path, libBytes, FaultyCmdLineArg, 0x38);
        var patchedMono = PatchCmdLineArg(path, libBytes, FaultyMonoCmdLineArg, 0xc0);

        // The file is written only if at least one of the two arguments was found.
        var patched = patchedXrsdk || patchedMono;

        if (patched)
        {
            // Write the file back out overwriting the original contents.
            File.WriteAllBytes(path, libBytes);
        }
        else
        {
            AAPLogger.LogAsync("Nothing to patch in '{0}', '{1}' was not found.", path, FaultyCmdLineArg + "/" + FaultyMonoCmdLineArg);
        }

        return patched;
    }

    internal static bool PatchCmdLineArg(string path, byte[] bytes, string stringToSearch, byte replacementByte)
    {
        var patchingStr = Encoding.ASCII.GetBytes(stringToSearch);

        var patchingLocations = FindOccurrences(bytes, patchingStr);

        if (patchingLocations.Count == 0)
        {
            return false;
        }

        foreach (var offset in patchingLocations)
        {
            AAPLogger.LogAsync("at byte {0}", offset.ToString());
            bytes[offset] = replacementByte;
        }

        return true;
    }

    /// <summary>
    /// Updates the versionCode and versionName attribute values of AndroidManifest.xml inside of apks and aabs (that have been previously unzipped).
    /// </summary>
    /// <param name="context">AAP context object.</param>
    /// <param name="path">Path to AndroidManifest.apk to patch.</param>
    /// <param name="versionCode">New value for versionCode attribute. If it is 0, the value is not patched.</param>
    /// <param name="versionName">New value for versionName attribute. If null or empty, the value is not patched.</param>
    /// <returns>True if the file was patched successfully, otherwise, false.</returns>
    internal static bool PatchEncodedAndroidManifest(AAPContext context, string path, int versionCode, string versionName)
    {
        // A versionCode of 0 together with a null or empty versionName means no change and counts
        // as success. Negative codes are also never applied, because patching requires versionCode
        // > 0.
        if (string.IsNullOrEmpty(versionName) && versionCode == 0)
        {
            // Nothing to do.
            return true;
        }

        var destFile = Path.ChangeExtension(path, ".json");

        // Convert protocol buffer-encoded xml to json
        if (!AAPProtoc.ProtocDecode(context, path, destFile))
        {
            return false;
        }

        var lines = File.ReadAllLines(destFile);

        var patched = false;
        var isVersionCode = false;
        var isInt32VersionCode = false;
        var isVersionNameValue = false;
        const string ValueIndent = "value: \"";
        const string Int32ValueIndent = "int_decimal_value: ";

        for (int i = 0; i < lines.Length; ++i)
        {
            if (versionCode > 0 && lines[i].Contains("name: \"versionCode\""))
            {
                // Both forms are armed because the decoded text may carry the code as a string
                // value or as an int_decimal_value. Whichever form appears first disarms only its
                // own flag.
                isVersionCode = isInt32VersionCode = true;
                continue;
            }
            else if (lines[i].Contains("name: \"versionName\"") && !string.IsNullOrEmpty(versionName))
            {
                isVersionNameValue = true;
                continue;
            }

            if (isVersionNameValue && lines[i].Contains(ValueIndent))
            {
                // The replacement line is rebuilt with a fixed indent and versionName is inserted
                // without escaping, so a quote in the name changes the encoded text.
                lines[i] = "    " + ValueIndent + versionName + "\"";
                patched = true;
                isVersionNameValue = false;
            }

            if (isVersionCode && lines[i].Contains(ValueIndent))
            {
                // The quoted value must parse as an int, otherwise int.Parse throws. The json file
                // is then left on disk.
                var curVersionCode = int.Parse(lines[i].Substring(lines[i].IndexOf(ValueIndent) + ValueIndent.Length).Trim('"'));
                // The new code must be strictly higher. For example, an existing 5 with a
                // requested 5 fails.
                if (curVersionCode >= versionCode)
                {
                    AAPLogger.LogAsync("New Version Code ({0}) must be greater than existing Version Code ({1}).", versionCode.ToString(), curVersionCode.ToString());
                    return false;
                }

                lines[i] = $"    {ValueIndent}{versionCode}\"";
                isVersionCode = false;
                patched = true;
            }

            if (isInt32VersionCode && lines[i].Contains(Int32ValueIndent))
            {
                var curVersionCode = int.Parse(lines[i].Substring(lines[i].IndexOf(Int32ValueIndent) + Int32ValueIndent.Length));
                if (curVersionCode >= versionCode)
                {
                    AAPLogger.LogAsync("New Version Code ({0}) must be greater than existing Version Code ({1}).", versionCode.ToString(), curVersionCode.ToString());
                    return false;
                }

                lines[i] = $"        {Int32ValueIndent}{versionCode}";
                isInt32VersionCode = false;
                patched = true;
            }
        }

        // The temporary json is removed on this path and after encoding. Early failures return
        // without deleting it.
        if (!patched)
        {
            File.Delete(destFile);
            AAPLogger.LogAsync("Nothing was patched in {0}, skipping {1} patching.", destFile, "AndroidManifest");
            return false;
        }

        File.WriteAllLines(destFile, lines);

        // Convert file to protocol buffer-encoded xml again
        var result = AAPProtoc.ProtocEncode(context, destFile, path);
        File.Delete(destFile);

        return result;
    }

    /// <summary>
    /// Code for running zipalign on an .apk. Note, this requires zipalign from
    /// the Android SDK build tools to have been installed.
    /// </summary>
    /// <param name="context">Patcher context</param>
    /// <param name="oldPath">The path to the original apk.</param>
    /// <param name="newPath">The path to new updated apk.</param>
    /// <returns>True if zip aligning is successful.</returns>
    internal static bool ZipAlign(AAPContext context, string oldPath, string newPath)
    {
        // -p aligns uncompressed shared libraries to page boundaries, and 4 is the byte alignment
        // for other uncompressed entries. This must run before signing, because changing the file
        // afterwards invalidates v2 signatures.
        var result = RunProcess(context, context.ZipAlignPath, $"-p -v 4 \"{oldPath}\" \"{newPath}\"", string.Empty, out string runOutput);
        AAPLogger.LogAsync("ExitCode:{0}\n{1}", result.ToString(), runOutput);
        return result == 0;
    }

    /// <summary>
    /// Signs the APK with the specified signing information.
    /// </summary>
    /// <param name="context">Patcher context</param>
    /// <param name="path">Path to the .apk to sign.</param>
    /// <param name="info">Signing information used to sign the .apk.</param>
    /// <returns>True if the signing was successful.</returns>
    internal static bool SignApk(AAPContext context, string path, SigningInformation info)
    {
        // The default signing key if no signing info is provided.
        if (string.IsNullOrEmpty(info.keyStore))
        {
            info = SigningInformation.GetDebugSignInformation(context);
            AAPLogger.LogAsync("Signing information not provided, using debug signing keystore {0}.", info.keyStore);
        }

        // Collect all temporary file paths
        var filesToDelete = new List<string>();

        var exitCode = -1;
        try
        {
            // Get Min Sdk Version (default: 22)
            if (!GetMinSdkVersionApk(context, path, out int minSdkVersion))
            {
                minSdkVersion = 22;
            }
            else if (minSdkVersion <= 1)
            {
                minSdkVersion = 22;
            }

            // Do not Log: expand the arguments
            var args = new List<string>();
            args.Add("sign");
            args.Add($"--ks \"{info.keyStore}\"");

            var originalKeyStorePassword = string.Empty;

            if (!string.IsNullOrEmpty(info.keyStorePasswordFile))
            {
                originalKeyStorePassword = $"--ks-pass file:\"{info.keyStorePasswordFile}\"";
                args.Add(originalKeyStorePassword);
            }
            else if (!string.IsNullOrEmpty(info.keyStorePassword))
            {
                // Plain passwords go to temp files, so they never appear on the command line. The
                // finally block deletes them even when signing throws.
                var tempFile = Path.GetTempFileName();
                File.WriteAllText(tempFile, info.keyStorePassword);
                filesToDelete.Add(tempFile);
                originalKeyStorePassword = $"--ks-pass file:\"{tempFile}\"";
                args.Add(originalKeyStorePassword);
            }

            if (!string.IsNullOrEmpty(info.keyAlias))
            {
                args.Add($"--ks-key-alias \"{info.keyAlias}\"");
            }

            var originalKeyAliasPassword = string.Empty;

            if (!string.IsNullOrEmpty(info.keyAliasPasswordFile))
            {
                originalKeyAliasPassword = $"--key-pass file:\"{info.keyAliasPasswordFile}\"";
                args.Add(originalKeyAliasPassword);
            }
            else if (!string.IsNullOrEmpty(info.keyAliasPassword))
            {
                var tempFile = Path.GetTempFileName();
                File.WriteAllText(tempFile, info.keyAliasPassword);
                filesToDelete.Add(tempFile);
                originalKeyAliasPassword = $"--key-pass file:\"{tempFile}\"";
                args.Add(originalKeyAliasPassword);
            }

            args.Add($"--min-sdk-version {minSdkVersion}");
            args.Add("--v1-signing-enabled true");
            args.Add("--v2-signing-enabled true");
            args.Add($"\"{Path.GetFullPath(path)}\"");

            // do not log: expand args
            var runInfo = new RunInfo(context.ApkSignerPath, string.Join(" ", args)) { Logging = false };

            // Log: with proper masking of keystore password and key alias password
            var logArgs = runInfo.Arguments;
            if (!string.IsNullOrEmpty(originalKeyStorePassword))
            {
                // Masks the file path argument, not a password; the password itself is never
                // placed in the arguments.
                logArgs = logArgs.Replace(originalKeyStorePassword, "--ks-pass file:(Hidden)");
            }
            if (!string.IsNullOrEmpty(originalKeyAliasPassword))
            {
                logArgs = logArgs.Replace(originalKeyAliasPassword, "--key-pass file:(Hidden)");
            }
            AAPLogger.LogAsync(runInfo.Executable + " " + logArgs);

            exitCode = RunProcess(context, runInfo, out string runOutput);
            AAPLogger.LogAsync("ExitCode:{0}\n{1}", exitCode.ToString(), runOutput);
        }
        finally
        {
            foreach (var file in filesToDelete)
            {
                File.Delete(file);
            }
        }

        return exitCode == 0;
    }

    /// <summary>
    /// Significantly faster signing of aabs, but requires a patched Signflinger jar.
    /// Currently this isn't a preferred tool, apksigner is fast enough in most cases.
    /// </summary>
    /// <param name="context">Patcher context.</param>
    /// <param name="inputPath">Input file.</param>
    /// <param name="outputFile">Output file / location.</param>
    /// <param name="info">Signing information.</param>
    /// <returns>Success of signing via Signflinger.</returns>
    public static bool SignWithSignflinger(AAPContext context, string inputPath, string outputFile, SigningInformation info)
    {
        // The default signing key if no signing info is provided.
        if (string.IsNullOrEmpty(info.keyStore))
        {
            info = SigningInformation.GetDebugSignInformation(context);
            AAPLogger.LogAsync("Signing information not provided, using debug signing keystore {0}.", info.keyStore);
        }

        var args = new List<string>();
        args.Add($"-jar \"{context.SignflingerCliJarPath}\"");
        args.Add($"\"{inputPath}\"");
        args.Add($"\"{outputFile}\"");
        args.Add($"\"{info.keyStore}\"");
        args.Add($"\"{info.keyAlias}\"");

        var runInfo = new RunInfo(context.JavaPath, string.Join(" ", args)) { Logging = true };

        // Passwords reach the child through environment variables and are not put on the logged
        // command line. A password file is read in full, including any trailing newline.
        if (!string.IsNullOrEmpty(info.keyStorePasswordFile))
        {
            runInfo.EnvironmentVariables["KEYSTORE_PASS"] = File.ReadAllText(info.keyStorePasswordFile);
        }
        else if (!string.IsNullOrEmpty(info.keyStorePassword))
        {
            runInfo.EnvironmentVariables["KEYSTORE_PASS"] = info.keyStorePassword;
        }

        if (!string.IsNullOrEmpty(info.keyAliasPasswordFile))
        {
            runInfo.EnvironmentVariables["KEY_ALIAS_PASS"] = File.ReadAllText(info.keyAliasPasswordFile);
        }
        else if (!string.IsNullOrEmpty(info.keyAliasPassword))
        {
            runInfo.EnvironmentVariables["KEY_ALIAS_PASS"] = info.keyAliasPassword;
        }

        var exitCode = RunProcess(context, runInfo, out string output);

        // Output is logged only on failure.
        if (exitCode != 0)
        {
            AAPLogger.LogAsync("ExitCode:{0}\n{1}", exitCode.ToString(), output);
            return false;
        }

        return true;
    }

    /// <summary>
    /// Find all non-overlapping occurrences of the specified array in another one
    /// </summary>
    /// <param name="source">Source array</param>
    /// <param name="search">Substring that is searched for in source array</param>
    /// <returns>List of search substring matches in source array</returns>
    public static IReadOnlyList<int> FindOccurrences(byte[] source, byte[] search)
    {
        var output = new List<int>();

        // When search is longer than source, the loop bound is negative and the result is empty.
        // An empty search array would match at every position.
        for (int first = 0; first <= source.Length - search.Length; ++first)
        {
            var found = true;
            for (int index = 0; index < search.Length; index++)
            {
                if (source[first + index] != search[index])
                {
                    found = false;
                    break;
                }
            }

            if (found)
            {
                output.Add(first);
                // Together with the loop's ++first, this moves the next scan to first +
                // search.Length. For a 5-byte pattern found at 10, scanning resumes at 15.
                first += search.Length - 1; // Avoid overlapping matches
            }
        }

        return output;
    }

    /// <summary>
    /// Delete a file at the specified path.
    /// </summary>
    /// <param name="path">Path to file to delete.</param>
    /// <returns>True if the file was deleted.</returns>
    internal static bool DeleteFile(string path)
    {
        if (File.Exists(path))
        {
            File.Delete(path);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Delete a directory at the specified path.
    /// </summary>
    /// <param name="path">Path to the directory to delete.</param>
    /// <returns>True if the directory was deleted.</returns>
    internal static bool DeleteDirectory(string path)
    {
        if (Directory.Exists(path))
        {
            Directory.Delete(path, true);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Deletes a file or directory safely without throwing any exceptions via IO.File.Exists/Delete and IO.Directory.Exists/Delete.
    /// </summary>
    /// <param name="path">Path to file or directory to delete.</param>
    /// <returns>True if it deleted anything.</returns>
    internal static bool DeleteFileOrDirectorySafely(string path)
    {
        try
        {
            if (DeleteFile(path))
            {
                return true;
            }

            return DeleteDirectory(path);
        }
        catch (Exception ex)
        {
            AAPLogger.LogAsync(string.Format("Failed to delete '{0}'\n{1}", path, ex));
            return false;
        }
    }

    /// <summary>
    /// Install the .apk at the specified path to the currently active Android device.
    /// </summary>
    /// <param name="context">AAPContext object.</param>
    /// <param name="path">Path to an .apk to install.</param>
    /// <param name="signingInformation">Signing information.</param>
    public static void Install(AAPContext context, string path, SigningInformation signingInformation)
    {
        try
        {
            AAPLogger.CreateDefaultEntry("Installing '{0}'", path);

            if (string.IsNullOrEmpty(signingInformation.keyStore))
            {
                signingInformation = SigningInformation.GetDebugSignInformation(context);
            }

            var extension = Path.GetExtension(path);
            if (extension.Equals(".apk", StringComparison.OrdinalIgnoreCase))
            {
                InstallApk(context, path);
            }
            else if (extension.Equals(".aab", StringComparison.OrdinalIgnoreCase))
            {
                InstallAab(context, path, signingInformation);
            }
            else
            {
                AAPLogger.LogAsync("The path '{0}' needs to point to .apk or .aab", path);
            }
        }
        catch (Exception ex)
        {
            AAPLogger.LogAsync("Exception caught");
            AAPLogger.LogAsync(ex.ToString());
        }
    }

    private static string RunADBCommand(AAPContext context, string command, string errorMessage)
    {
        var adbResult = RunProcess(context, context.AndroidDebugBridgePath, command, string.Empty, out string output);
        AAPLogger.LogAsync("ExitCode:{0}\n{1}", adbResult.ToString(), output);

        if (adbResult != 0)
        {
            throw new Exception(errorMessage);
        }

        return output;
    }

    private static string GetAndroidDevice(AAPContext context)
    {
        var output = RunADBCommand(context, "devices", "Failed to query android devices");

        // The first line is "List of devices attached"
        var stdoutSplitLines = output.Split(new[] { "\r", "\n" }, StringSplitOptions.RemoveEmptyEntries).ToList();
        // An empty output gives zero lines and throws an index exception below instead of this
        // message. With several devices, the first listed one is used.
        if (stdoutSplitLines.Count == 1)
        {
            throw new Exception("No android devices connected?\n" + output);
        }

        // The serial is the first whitespace-separated token on the first device line.
        return stdoutSplitLines[1].Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries)[0];
    }

    internal static void InstallApk(AAPContext context, string path)
    {
        var command = $"-s {GetAndroidDevice(context)} install \"{path}\"";
        _ = RunADBCommand(context, command, "Failed to install '" + path + "'");
    }

    public static int BuildBundleApks(AAPContext context, string bundlePath, string apksPath, SigningInformation info, out string output)
    {
        var arguments = new List<string>(new string[] { $"-jar \"{context.BundleToolJarPath}\"", "build-apks", $"--bundle=\"{bundlePath}\"", $"--output=\"{apksPath}\"" });
        if (!string.IsNullOrEmpty(info.keyStore))
        {
            arguments.Add($"--ks=\"{info.keyStore}\"");
        }

        var originalKeyStorePassword = string.Empty;

        if (!string.IsNullOrEmpty(info.keyStorePassword))
        {
            // Embedded quotes are escaped so the password stays one argument. It is still on the
            // real command line, which is why logging is disabled and masked.
            var keyStorePassword = info.keyStorePassword.Replace("\"", "\\\"");
            originalKeyStorePassword = $"--ks-pass=pass:\"{keyStorePassword}\"";
            arguments.Add(originalKeyStorePassword);
        }

        if (!string.IsNullOrEmpty(info.keyAlias))
        {
            arguments.Add($"--ks-key-alias=\"{info.keyAlias}\"");
        }

        var originalKeyAliasPassword = string.Empty;

        if (!string.IsNullOrEmpty(info.keyAliasPassword))
        {
            var keyAliasPassword = info.keyAliasPassword.Replace("\"", "\\\"");
            originalKeyAliasPassword = $"--key-pass=pass:\"{keyAliasPassword}\"";
            arguments.Add(originalKeyAliasPassword);
        }

        // --local-testing makes bundletool produce APKs suited for local install of this bundle.
        arguments.Add("--local-testing");

        // Do not Log: expand the arguments
        var runInfo = new RunInfo(context.JavaPath, string.Join(" ", arguments)) { Logging = false };

        // Log: with proper masking of keystore password and key alias password
        var logArgs = runInfo.Arguments;
        if (!string.IsNullOrEmpty(originalKeyStorePassword))
        {
            logArgs = logArgs.Replace(originalKeyStorePassword, "--ks-pass=pass:\"(Hidden)\"");
        }
        if (!string.IsNullOrEmpty(originalKeyAliasPassword))
        {
            logArgs = logArgs.Replace(originalKeyAliasPassword, "--key-pass=pass:\"(Hidden)\"");
        }
        AAPLogger.LogAsync(runInfo.Executable + " " + logArgs);

        return RunProcess(context, runInfo, out output);
    }

    public static int InstallBundleApks(AAPContext context, string apksPath, string device, out string output)
    {
        var arguments = new List<string>(new string[] { $"-jar \"{context.BundleToolJarPath}\"", "install-apks", $"--apks=\"{apksPath}\"", $"--device-id=\"{device}\"", $"--adb=\"{context.AndroidDebugBridgePath}\"" });

        return RunProcess(context, context.JavaPath, string.Join(" ", arguments), string.Empty, out output);
    }

    internal static void InstallAab(AAPContext context, string path, SigningInformation info)
    {
        var device = GetAndroidDevice(context);

        var apksPath = path + ".apks";

        // A stale .apks from an earlier run is removed first. On a build failure, the new file is
        // left in place.
        DeleteFile(apksPath);

        var exitCode = BuildBundleApks(context, path, apksPath, info, out string output);
        AAPLogger.LogAsync("ExitCode:{0}\n{1}", exitCode.ToString(), output);
        if (exitCode != 0)
        {
            return;
        }

        exitCode = InstallBundleApks(context, apksPath, device, out output);
        AAPLogger.LogAsync("ExitCode:{0}\n{1}", exitCode.ToString(), output);

        DeleteFile(apksPath);
    }

    /// <summary>
    /// Determines whether the specified string contains only ASCII characters.
    /// </summary>
    /// <param name="value">Path.</param>
    /// <returns>True if every character is ASCII.</returns>
    public static bool IsASCII(string value)
    {
        // Every non-ASCII char takes at least two UTF-8 bytes, so the byte count equals the length
        // only for pure ASCII.
        return Encoding.UTF8.GetByteCount(value) == value.Length;
    }

    /// <summary>
    /// Retrieve the versionCode and versionName of a .apk or .aab.
    /// </summary>
    /// <param name="context">AAPContext object.</param>
    /// <param name="path">Path to .apk or .aab file who's version information you want to retrieve.</param>
    /// <param name="versionCode">Version code of the target .apk or .aab.</param>
    /// <param name="versionName">Version name of the target .apk or .aab.</param>
    /// <returns>True if the version information was retrieved.</returns>
    public static bool GetVersionInfo(AAPContext context, string path, out int versionCode, out string versionName)
    {
        // Surrounding quote characters are stripped before the extension check, so a quoted path
        // still matches.
        path = path.Trim('\"', '\'');   // Remove quotes in case path was dragged and dropped on text form.

        if (!IsASCII(path))
        {
            versionCode = 0;
            versionName = string.Empty;

            AAPLogger.CreateErrorEntry("Path to {0} with non-ASCII characters is not supported.", Path.GetExtension(path));

            return false;
        }

        var extension = Path.GetExtension(path);

        versionCode = 0;
        versionName = string.Empty;

        var success = false;
        if (extension.Equals(".apk", StringComparison.OrdinalIgnoreCase))
        {
            AAPLogger.CreateDefaultEntry("Extracting version info from '{0}'.", path);
            success = GetVersionInfoApk(context, path, out versionCode, out versionName);
        }
        else if (extension.Equals(".aab", StringComparison.OrdinalIgnoreCase))
        {
            AAPLogger.CreateDefaultEntry("Extracting version info from '{0}'.", path);
            success = GetVersionInfoAab(context, path, out versionCode, out versionName);
        }
        else
        {
            AAPLogger.CreateErrorEntry("The path '{0}' needs to point to .apk or .aab", path);
            return false;
        }

        if (success)
        {
            AAPLogger.CreateDefaultEntry("Parsing version info.");
            AAPLogger.LogAsync("'{0}' version code = {1}, name = {2}.", path, versionCode.ToString(), versionName);
            return true;
        }

        AAPLogger.CreateErrorEntry("Cannot extract version info from '{0}'.", path);

        return false;
    }

    private static bool GetVersionInfoApk(AAPContext context, string path, out int versionCode, out string versionName)
    {
        var result = RunProcess(context, context.Aapt2, $"dump badging \"{path}\"", string.Empty, out string runOutput);
        AAPLogger.LogAsync("ExitCode:{0}\n{1}", result.ToString(), runOutput);
        if (result == 0)
        {
            // The code must come before the name in the badging output, and an empty versionName
            // makes the match fail.
            var match = new Regex(".*versionCode='(?<versionCode>\\d+)'.*versionName='(?<versionName>[^']+)'").Match(runOutput);

            if (match.Success)
            {
                versionCode = int.Parse(match.Groups["versionCode"].Value);
                versionName = match.Groups["versionName"].Value;
                return true;
            }
        }
        versionCode = 0;
        versionName = string.Empty;
        return false;
    }

    /// <summary>
    /// Retrieve minSdkVersion of the target Apk.
    /// </summary>
    /// <param name="context">AAPContext object.</param>
    /// <param name="path">Path to the .apk file whose minSdkVersion you want to retrieve.</param>
    /// <param name="minSdkVersion">minSdkVersion of the target .apk.</param>
    /// <returns>True if the minSdkVersion was retrieved.</returns>
    public static bool GetMinSdkVersionApk(AAPContext context, string path, out int minSdkVersion)
    {
        if (!Path.GetExtension(path).ToLowerInvariant().Equals(".apk"))
        {
            minSdkVersion = -1;
            return false;
        }

        var result = RunProcess(context, context.Aapt2, $"dump badging \"{path}\"", string.Empty, out string runOutput);
        AAPLogger.LogAsync("ExitCode:{0}\n{1}", result.ToString(), runOutput);

        if (result == 0)
        {
            // Takes the first sdkVersion:'n' match, which is the minSdk line in badging output.
            var match = new Regex(".*sdkVersion:'(?<minSdkVersion>\\d+)'").Match(runOutput);

            if (match.Success)
            {
                minSdkVersion = int.Parse(match.Groups["minSdkVersion"].Value);
                return true;
            }
        }
        minSdkVersion = 0;
        return false;
    }

    private static bool GetVersionInfoAab(AAPContext context, string path, out int versionCode, out string versionName)
    {
        var arguments = new List<string>(new string[] { $"-jar \"{context.BundleToolJarPath}\"", "dump", "manifest", $"--bundle=\"{path}\""});

        versionCode = -1;
        versionName = string.Empty;

        var result = RunProcess(context, context.JavaPath, string.Join(" ", arguments) + " --xpath=/manifest/@android:versionCode", string.Empty, out string runOutput);
        AAPLogger.LogAsync("ExitCode:{0}\n{1}", result.ToString(), runOutput);
        if (result == 0)
        {
            runOutput = runOutput.Trim();
            // Throws if bundletool's output is not a plain integer.
            versionCode = int.Parse(runOutput);
        }
        else
        {
            return false;
        }

        result = RunProcess(context, context.JavaPath, string.Join(" ", arguments) + " --xpath=/manifest/@android:versionName", string.Empty, out versionName);
        versionName = versionName.Trim();
        AAPLogger.LogAsync("ExitCode:{0}\n{1}", result.ToString(), versionName);
        return (result == 0);
    }

    public static byte[] PatchBinaryEncodedAndroidManifest(byte[] axmlBytes, int newVersionCode)
    {
        // Works on a copy, so the caller's array is never modified, even when null is returned or
        // an exception is thrown.
        var data = (byte[])axmlBytes.Clone();
        var offset = 0;

        // Read AXML header (0x003)
        var type = BitConverter.ToUInt16(data, offset);
        var headerSize = BitConverter.ToUInt16(data, offset + 2);
        var size = BitConverter.ToUInt32(data, offset + 4);

        // Checks for the XML chunk type with an 8-byte header. The total size read here is not
        // checked.
        if (type != 0x0003 || headerSize != 8)
        {
            throw new Exception("Not a valid binary AndroidManifest.xml");
        }

        offset = headerSize;

        // Helper to read chunk header
        (ushort type, ushort headerSize, uint size) ReadChunk(int chunkOffset)
        {
            var t = BitConverter.ToUInt16(data, chunkOffset);
            var h = BitConverter.ToUInt16(data, chunkOffset + 2);
            var s = BitConverter.ToUInt32(data, chunkOffset + 4);
            return (t, h, s);
        }

        var (chunkType, chunkHeaderSize, chunkSize) = ReadChunk(offset);
        if (chunkType != 0x0001)
        {
            throw new Exception("Expected string pool first");
        }

        // The string count is at +8 and the strings-start offset at +20 of the pool header. The
        // offset table begins at +28, which assumes a 28-byte pool header.
        var stringCount = BitConverter.ToInt32(data, offset + 8);
        var stringPoolOffset = BitConverter.ToInt32(data, offset + 20);

        // Read string offsets
        var offsets = new int[stringCount];
        for (int i = 0; i < stringCount; i++)
        {
            offsets[i] = BitConverter.ToInt32(data, offset + 28 + i * 4);
        }

        var stringsStart = offset + stringPoolOffset;
        var strings = new string[stringCount];
        // Each string is read as a 16-bit character count followed by that many UTF-16 code units.
        // For example, a count of 11 copies 22 bytes.
        for (int i = 0; i < stringCount; i++)
        {
            var strOffset = stringsStart + offsets[i];
            var strLen = BitConverter.ToUInt16(data, strOffset);
            strOffset += 2;
            // Decode UTF-16
            var bytes = new byte[strLen * 2];
            Array.Copy(data, strOffset, bytes, 0, bytes.Length);
            strings[i] = Encoding.Unicode.GetString(bytes);
        }

        // Move to next chunk (XML_START_ELEMENT chunks)
        offset += (int)chunkSize;

        // Walks the chunks by their declared sizes. A zero chunk size would repeat the same offset
        // forever, and a truncated chunk makes BitConverter throw.
        while (offset < data.Length)
        {
            var (chunkType2, headerSize2, chunkSize2) = ReadChunk(offset);
            if (chunkType2 == 0x0102) // START_ELEMENT
            {
                var elementHeaderSize = BitConverter.ToUInt16(data, offset + 2);
                var namespaceIndex = BitConverter.ToInt32(data, offset + 16);
                var nameIndex = BitConverter.ToInt32(data, offset + 20);
                var extStart = BitConverter.ToUInt32(data, offset + 24);
                var attributeCount = BitConverter.ToUInt16(data, offset + 28);
                var attributeUnit = BitConverter.ToUInt16(data, offset + 30);

                // Out-of-range name indices map to null, so malformed elements are skipped instead
                // of throwing.
                var eltName = nameIndex >= 0 && nameIndex < strings.Length ? strings[nameIndex] : null;
                if (eltName == "manifest")
                {
                    // Manifest element found, look for attributes
                    var attrBase = offset + headerSize2;
                    for (int i = 0; i < attributeCount; i++)
                    {
                        // Attributes are read as fixed 20-byte records starting right after the
                        // element header; attributeUnit is read but not used for the stride. The
                        // attribute name index sits at +4, the type at +12 and the data at +16.
                        var attrOffset = attrBase + i * 20; // Each attribute is 20 bytes
                        var attrName = BitConverter.ToInt32(data, attrOffset + 4);

                        var nameStr = attrName >= 0 && attrName < strings.Length ? strings[attrName] : null;
                        if (nameStr == "versionCode")
                        {
                            // attrType should be TYPE_INT_DEC (0x10000000)
                            // Overwrite the attribute data field with new version code
                            Array.Copy(BitConverter.GetBytes(0x10000000), 0, data, attrOffset + 12, 4);
                            // The type field at +12 is overwritten before the old value at +16 is
                            // read, so a rejected version code still leaves the copy altered; only
                            // null is returned to the caller in that case.
                            var oldVersionCode = BitConverter.ToInt32(data, attrOffset + 16);
                            if (oldVersionCode >= newVersionCode)
                            {
                                AAPLogger.LogAsync("New Version Code ({0}) must be greater than existing Version Code ({1}).", newVersionCode.ToString(), oldVersionCode.ToString());
                                return null;
                            }

                            Array.Copy(BitConverter.GetBytes(newVersionCode), 0, data, attrOffset + 16, 4);
                            return data;
                        }
                    }
                }
            }
            offset += (int)chunkSize2;
        }

        // Reached when no manifest element carries a versionCode attribute; the null return above
        // is kept only for a version code that is not higher.
        throw new Exception("versionCode attribute not found");
    }
}
