using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Diagnostics;

public class AAPUtilities
{
	#region Constants

	/// <summary>
	/// The faulty command line argument found in the config.boot file and in shared libraries. We replace it.
	/// </summary>
	private static readonly string FaultyCmdLineArg = "xrsdk-pre-init-library";
	private static readonly string FaultyMonoCmdLineArg = "overrideMonoSearchPath";
	/// <summary>
	/// Only the first character changes, so the replacement keeps the same length as the original.
	/// For example "xrsdk-pre-init-library" becomes "8rsdk-pre-init-library", which lets the byte
	/// patch overwrite in place without shifting any offsets.
	/// </summary>
	private static readonly string ReplacementCmdLineArg = '8' + FaultyCmdLineArg.Substring(1);
	#endregion

	#region Public Interface
	/// <summary>
	/// RunInfo structure used by RunProcess() method for running processes
	/// </summary>
	public class RunInfo
	{
		/// <summary>
		/// Executable and Arguments are fixed at construction. Only the working directory and
		/// logging can be changed afterwards.
		/// </summary>
		public string Executable { get; }
		public string Arguments { get; }
		public string WorkingDirectory { get; set; }

		public bool Logging { get; set; }

		public RunInfo(string executable, string arguments)
		{
			Logging = true;
			Executable = executable;
			Arguments = arguments;
		}
	}

	/// <summary>
	/// Runs a Process with stdout and stderr captured and logged.
	/// Although this will emulate running from the command line, non-obvious quoting behaviour walking the arguments and recursive processes will split on spaces.
	/// Quotes must be added. Quotes do work where path names contain spaces, but all parent directories must also be quoted.
	/// Eg: LongParent\DirName with Space->"LongParent"\"DirName with Space".
	/// </summary>
	/// <param name="context">The Android Application Patcher Context.</param>
	/// <param name="executable">The executable to run, this will also be logged.</param>
	/// <param name="args">The arguments to pass to the executable.</param>
	/// <param name="workingDirectory">The working directory to enter prior to running the executable.</param>
	/// <param name="output">The stdout and stderr produced by the executable.</param>
	/// <returns>Process exit code, -1 on exception, timeout, etc.</returns>
	public static int RunProcess(AAPContext context, string executable, string args, string workingDirectory, out string output)
	{
		// Logging is on for this overload.
		return RunProcess(context, new RunInfo(executable, args) { WorkingDirectory = workingDirectory, Logging = true }, out output);
	}

	/// <summary>
	/// Runs a Process with stdout and stderr captured and logged.
	/// Although this will emulate running from the command line, non-obvious quoting behaviour walking the arguments and recursive processes will split on spaces.
	/// Quotes must be added. Quotes do work where path names contain spaces, but all parent directories must also be quoted.
	/// Eg: LongParent\DirName with Space->"LongParent"\"DirName with Space".
	/// </summary>
	/// <param name="context">The Android Application Patcher Context.</param>
	/// <param name="runInfo">This structure contains the executable, arguments, working directory and logging.</param>
	/// <param name="output">The stdout and stderr produced by the executable.</param>
	/// <returns>Process exit code, -1 on exception, timeout, etc.</returns>
	public static int RunProcess(AAPContext context, RunInfo runInfo, out string output)
	{
		if (runInfo.Logging)
		{
			if (!string.IsNullOrEmpty(runInfo.WorkingDirectory))
			{
				AAPLogger.LogAsync("Working Directory: {0}", runInfo.WorkingDirectory);
			}

			AAPLogger.LogAsync(runInfo.Executable + " " + runInfo.Arguments);
		}

		var startInfo = CreateProcessStartInfo(context, runInfo.Executable, runInfo.Arguments, runInfo.WorkingDirectory);

		using (var process = new Process { StartInfo = startInfo })
		{
			try
			{
				process.Start();
				// Input is redirected but nothing is ever sent. Closing it right away means a tool
				// that reads stdin sees end-of-input.
				process.StandardInput.Close();

				// Both streams are read completely before waiting, stderr in the background so a
				// child that fills it before closing stdout cannot block both sides. ReadToEnd
				// returns only once the child closes its output, so the 5 second wait below mostly
				// covers the gap between closing the streams and exiting.
				var stderrTask = process.StandardError.ReadToEndAsync();
				var stdout = process.StandardOutput.ReadToEnd();
				var stderr = stderrTask.Result;

				var waitTime = 5000;  // 5 seconds
				if (!process.WaitForExit(waitTime))
				{
					var info = process.StartInfo;
					output = string.Format("{0} {1} failed to exit in {2} ms.", info.FileName, info.Arguments, waitTime);
					return -1;
				}

				output = string.Empty;
				if (process.ExitCode != 0)
				{
					// On failure both streams are returned so the caller's log shows the error
					// text. On success only stdout is kept.
					output = "StdErr:\n" + stderr + "\nStdOut:\n" + stdout;
				}
				else
				{
					output = stdout;
				}

				return process.ExitCode;
			}
			catch (Exception e)
			{
				output = e.ToString();
				return -1;
			}
		}
	}
	#endregion

	#region Helpers
	internal static ProcessStartInfo CreateProcessStartInfo(AAPContext context, string executable, string args, string workingDirectory)
	{
		ProcessStartInfo startInfo = new ProcessStartInfo
		{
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
			startInfo.WorkingDirectory = workingDirectory;
		}

		// Every child process gets JAVA_HOME from the context, so the Java-based tools (apktool,
		// bundletool, apksigner) use that runtime and not whatever the machine has set.
		startInfo.EnvironmentVariables["JAVA_HOME"] = context.JavaHomeDirectory;

		return startInfo;
	}

	/// <summary>
	/// Runs the 7-Zip extractor.
	/// </summary>
	/// <returns><c>true</c> if extraction succeded, <c>false</c> otherwise.</returns>
	/// <param name="context">The Android Application Patcher Context.</param>
	/// <param name="path">Path to the archive to extract.</param>
	/// <param name="output">Path to the directory where files will be extracted to.</param>
	internal static bool Unzip(AAPContext context, string path, string output)
	{
		// Extract everything into expected directory structure
		var exitCode = RunProcess(context, context.ZipToolPath, $"x -o\"{output}\" \"{path}\"", String.Empty, out var runOutput);
		AAPLogger.LogAsync("ExitCode:{0}\n{1}", exitCode.ToString(), runOutput);
		return exitCode == 0;
	}

	/// <summary>
	/// Runs the 7-Zip compression on a directory.
	/// </summary>
	/// <param name="context">The Android Application Patcher Context.</param>
	/// <param name="path">Path to the directory to compress.</param>
	/// <param name="output">Path to the archive to be created.</param>
	/// <returns><c>true</c> if compression succeeds, <c>false</c> otherwise.</returns>
	internal static bool Zip(AAPContext context, string path, string output)
	{
		// compress the directory as apk.zip to avoid 7-Zip merging with existing files
		var tempZipPath = output + ".zip";

		// Note: this should produce a compliant zip for reimporting data back into apk
		var exitCode = RunProcess(context, context.ZipToolPath, $"a -tzip \"{tempZipPath}\"", path, out var runOutput);
		AAPLogger.LogAsync("ExitCode:{0}\n{1}", exitCode.ToString(), runOutput);
		AAPLogger.LogAsync($"'{tempZipPath}' -> '{output}'");

		// remove existing file so we can replace it with the new file
		DeleteFile(output);

		if (exitCode != 0)
		{
			return false;
		}

		// File.Move throws if the destination exists, which is why the delete above must come
		// first.
		File.Move(tempZipPath, output);
		return true;
	}

	/// <summary>
	/// Runs apktool to unpack the apk into expected directory structure.
	/// </summary>
	/// <param name="context">The Android Application Patcher Context.</param>
	/// <param name="path">Path to the APK to unpack.</param>
	/// <param name="output">Path to the directory where files will be unpacked to.</param>
	/// <returns><c>true</c> if decoding succeeds, <c>false</c> otherwise.</returns>
	internal static bool Unpack(AAPContext context, string path, string output)
	{
		// Unpack everything into expected directory structure
		var exitCode = RunApkTool(context, new[] { "d", $"\"{path}\"", "-f", "-o", $"\"{output}\"" }, out string runOutput);
		AAPLogger.LogAsync("ExitCode:{0}\n{1}", exitCode.ToString(), runOutput);
		return exitCode == 0;
	}

	/// <summary>
	/// Runs apktool to pack the apk.
	/// </summary>
	/// <param name="context">The Android Application Patcher Context.</param>
	/// <param name="input">Path to the directory to pack.</param>
	/// <param name="apkPath">Path to the APK to be created.</param>
	/// <returns><c>true</c> if encoding succeeds, <c>false</c> otherwise.</returns>
	internal static bool Pack(AAPContext context, string input, string apkPath)
	{
		var exitCode = RunApkTool(context, new[] { "b", $"\"{input}\"", "-o", $"\"{apkPath}\"" }, out string runOutput);
		AAPLogger.LogAsync("ExitCode:{0}\n{1}", exitCode.ToString(), runOutput);
		return exitCode == 0;
	}

	private static int RunApkTool(AAPContext context, string[] args, out string output)
	{
		var javaArgs = new List<string>(new[]
		{
			"-jar",
			"-Xmx1024M",
			"-Duser.language=en",
			"-Dfile.encoding=UTF8",
			"-Djdk.util.zip.disableZip64ExtraFieldValidation=true",
			"-Djdk.nio.zipfs.allowDotZipEntry=true",
			$"\"{context.ApkToolJarPath}\""
		});
		// Add the actual apktool args
		javaArgs.AddRange(args);
		// javaArgs are joined with spaces and not escaped any further. Paths are already wrapped
		// in quotes by the callers.
		return RunProcess(
			context,
			context.JavaPath,
			String.Join(" ", javaArgs),
			String.Empty,
			out output);
	}

	/// <summary>
	/// config.boot is a line delimited text file, simply replace all occurrences of "xrsdk-pre-init-library" with "8rsdk-pre-init-library".
	/// </summary>
	/// <param name="path"></param>
	public static bool PatchBootConfig(string path)
	{
		if (!File.Exists(path))
		{
			AAPLogger.LogAsync("Boot Config '{0}', doesn't exist, skipping.", path);
			return false;
		}

		var contents = File.ReadAllText(path);
		if (!contents.Contains(FaultyCmdLineArg))
		{
			AAPLogger.LogAsync("Boot Config '{0}' didn't contain faulty command line argument, skipping.", path);
			return false;
		}

		contents = contents.Replace(FaultyCmdLineArg, ReplacementCmdLineArg);
		File.WriteAllText(path, contents);

		return true;
	}

	/// <summary>
	/// Patch shared library faulty command line argument(s) by replacing the first byte of any found embedded "xrsdk-pre-init-library" and/or "overrideMonoSearchPath".
	/// </summary>
	/// <returns>Returns true if library was modified, false otherwise.</returns>
	internal static bool PatchSharedLibrary(string path)
	{
		AAPLogger.LogAsync("Patching '{0}'", path);
		byte[] bytes = File.ReadAllBytes(path);
		// 56 is the ASCII code of '8', so the library gets the same first-character swap as the
		// boot config. The file length never changes because only existing bytes are overwritten.
		var modified = PatchCmdLineArg(path, bytes, FaultyCmdLineArg, 56);
		// The "|=" makes sure the second search still runs even when the first one already patched
		// something. Either match is enough to trigger the write.
		modified |= PatchCmdLineArg(path, bytes, FaultyMonoCmdLineArg, 192);
		if (modified)
		{
			File.WriteAllBytes(path, bytes);
		}
		else
		{
			AAPLogger.LogAsync("Nothing to patch in '{0}', '{1}' was not found.", path, FaultyCmdLineArg + "/" + FaultyMonoCmdLineArg);
		}

		return modified;
	}
	internal static bool PatchCmdLineArg(string path, byte[] bytes, string stringToSearch, byte replacementByte)
	{
		var stringBytes = Encoding.ASCII.GetBytes(stringToSearch);
		var indices = FindOccurrences(bytes, stringBytes);
		if (indices.Count == 0)
		{
			return false;
		}

		// replace the first byte of every occurrence
		foreach (var index in indices)
		{
			AAPLogger.LogAsync("at byte {0}", index.ToString());
			// Only the first byte of each match is overwritten. That is enough to stop the exact
			// string from matching, and it leaves every other byte and the file size unchanged.
			bytes[index] = replacementByte;
		}

		return true;
	}

	/// <summary>
	/// Patches the apktool.yml to replace the line containing "versionCode" by the supplied string and 
	/// the line containing "versionName" by the supplied string.
	/// </summary>
	/// <param name="path">Path to apktool.yml</param>
	/// <param name="versionCode">The new version code.</param>
	/// <param name="versionName">The new version name, can be null or empty to skip patching it.</param>
	/// <returns>True if the file is patched, false otherwise.</returns>
	internal static bool PatchApkToolYml(string path, int versionCode, string versionName)
	{
		var apkToolLines = File.ReadAllLines(path);
		var versionCodeName = "versionCode";
		var versionNameName = "versionName";
		for (int i = 0; i < apkToolLines.Length; i++)
		{
			// make sure versionCode in apktool.yml is increasing
			if (apkToolLines[i].Contains(versionCodeName + ":"))
			{
				// The number is taken from just after "versionCode:" to the end of the line.
				// Int32.Parse accepts the surrounding spaces, so "  versionCode: '12'" would throw
				// because of the quotes, while "  versionCode: 12" parses to 12.
				var currentVersionCode = Int32.Parse(apkToolLines[i].Substring(apkToolLines[i].IndexOf(versionCodeName) + versionCodeName.Length + 1));
				// The new code has to be strictly greater. If it is equal or lower, the method
				// returns before anything is written, so the file stays untouched.
				if (currentVersionCode >= versionCode)
				{
					AAPLogger.LogAsync("New Version Code ({0}) must be greater than existing Version Code ({1}).", versionCode.ToString(), currentVersionCode.ToString());
					return false;
				}
				// The whole line is rebuilt with a two-space indent, which also drops any trailing
				// content after the value.
				apkToolLines[i] = string.Format("  {0}: {1}", versionCodeName, versionCode);
			}
			else if (!string.IsNullOrEmpty(versionName) && apkToolLines[i].Contains(versionNameName + ":"))
			{
				apkToolLines[i] = "  " + versionNameName + ": " + versionName;
			}
		}

		File.WriteAllLines(path, apkToolLines);
		return true;
	}

	internal static bool PatchEncodedAndroidManifest(AAPContext context, string path, int versionCode, string versionName)
	{
		string decodedAndroidManifestPath = Path.ChangeExtension(path, ".json");
		if (!AAPProtoc.ProtocDecode(context, path, decodedAndroidManifestPath))
		{
			return false;
		}

		var manifestLines = File.ReadAllLines(decodedAndroidManifestPath);
		bool modified = false;
		bool versionCodeFound = false;
		bool versionNameFound = false;
		bool intDecimalValueFound = false;
		bool versionNameValueFound = false;

		var stringValue = "value: \"";
		var intDecValue = "int_decimal_value: ";
		for (int i = 0; i < manifestLines.Length; i++)
		{
			// Each name line arms a flag, and the flag is consumed by the next matching value
			// line. Both versionCode flags are armed together, so whichever value form follows
			// (string or int_decimal_value) gets patched.
			if (manifestLines[i].Contains("name: \"versionCode\""))
			{
				versionCodeFound = intDecimalValueFound = true;
			}
			else if (manifestLines[i].Contains("name: \"versionName\"") && !string.IsNullOrEmpty(versionName))
			{
				versionNameValueFound = true;
			}

			// The versionName check runs before the versionCode check on the same line. That way a
			// pending versionName claims the first "value:" line it meets.
			if (versionNameValueFound && manifestLines[i].Contains(stringValue))
			{
				manifestLines[i] = "    " + stringValue + versionName + "\"";
				versionNameValueFound = false;
				modified = true;
			}

			if (versionCodeFound && manifestLines[i].Contains(stringValue))
			{
				// The quoted value is parsed after trimming the closing quote. For example, value:
				// "12" gives 12.
				var currentVersionCode = Int32.Parse(manifestLines[i].Substring(manifestLines[i].IndexOf(stringValue) + stringValue.Length).Trim('"'));
				if (currentVersionCode >= versionCode)
				{
					AAPLogger.LogAsync("New Version Code ({0}) must be greater than existing Version Code ({1}).", versionCode.ToString(), currentVersionCode.ToString());
					// Returning early here leaves the decoded .json file on disk, and the encoded
					// manifest is never rewritten.
					return false;
				}
				// The rewritten lines use fixed indents of four and eight spaces instead of
				// keeping the original indentation.
				manifestLines[i] = $"    {stringValue}{versionCode}\"";
				versionCodeFound = false;
				modified = true;
			}

			if (intDecimalValueFound && manifestLines[i].Contains(intDecValue))
			{
				var currentVersionCode = int.Parse(manifestLines[i].Substring(manifestLines[i].IndexOf(intDecValue) + intDecValue.Length));
				if (currentVersionCode >= versionCode)
				{
					AAPLogger.LogAsync("New Version Code ({0}) must be greater than existing Version Code ({1}).", versionCode.ToString(), currentVersionCode.ToString());
					return false;
				}
				manifestLines[i] = $"        {intDecValue}{versionCode}";
				intDecimalValueFound = false;
				modified = true;
			}
		}

		if (!modified)
		{
			// nothing to patch, don't waste time converting back
			File.Delete(decodedAndroidManifestPath);
			AAPLogger.LogAsync("Nothing was patched in {0}, skipping {1} patching.", decodedAndroidManifestPath, "AndroidManifest");
			return false;
		}

		File.WriteAllLines(decodedAndroidManifestPath, manifestLines);

		// The temporary .json file is deleted whether or not encoding succeeds.
		bool success = AAPProtoc.ProtocEncode(context, decodedAndroidManifestPath, path);
		File.Delete(decodedAndroidManifestPath);

		return success;
	}

	/// <summary>
	/// Zalign an existing APK to another one.
	/// </summary>
	/// <param name="oldPath">The path to the APK to rezalign.</param>
	/// <param name="newPath">The path where to write the realigned APK.</param>
	/// <returns>True if zalign was successful.</returns>
	internal static bool ZipAlign(AAPContext context, string oldPath, string newPath)
	{
		// -p page-aligns the uncompressed native libraries and 4 sets a 4-byte alignment. zipalign
		// refuses to write over an existing output unless -f is given.
		var exitCode = RunProcess(context, context.ZipAlignPath, $"-p -v 4 \"{oldPath}\" \"{newPath}\"", String.Empty, out string runOutput);
		AAPLogger.LogAsync("ExitCode:{0}\n{1}", exitCode.ToString(), runOutput);
		return exitCode == 0;
	}

	/// <summary>
	/// Sign an existing APK file.
	/// </summary>
	/// <param name="path">The APK to sign.</param>
	/// <param name="info">See Signing Information for more deails.</param>
	internal static bool SignApk(AAPContext context, string path, SigningInformation info)
	{
		// If no keystore is given, the debug signing information from the context is used instead.
		if (string.IsNullOrEmpty(info.keyStore))
		{
			info = SigningInformation.GetDebugSignInformation(context);
			AAPLogger.LogAsync("Signing information not provided, using debug signing keystore {0}.", info.keyStore);
		}
		List<string> args = new List<string>();
		args.Add("sign");
		args.Add($"--ks \"{info.keyStore}\"");
		string pw = string.Empty;
		if (!string.IsNullOrEmpty(info.keyStorePassword))
		{
			pw = $"--ks-pass pass:{info.keyStorePassword}";
			args.Add(pw);
		}
		if (!string.IsNullOrEmpty(info.keyAlias))
		{
			args.Add($"--ks-key-alias {info.keyAlias}");
		}
		string keypw = string.Empty;
		if (!string.IsNullOrEmpty(info.keyAliasPassword))
		{
			keypw = $"--key-pass pass:{info.keyAliasPassword}";
			args.Add(keypw);
		}
		// Both v1 and v2 signing are requested for a minimum SDK of 22.
		args.Add("--min-sdk-version 22");
		args.Add("--v1-signing-enabled true");
		args.Add("--v2-signing-enabled true");
		args.Add($"\"{path}\"");

		// WARNING: Do not log command line - contains password in plaintext!
		RunInfo runInfo = new RunInfo(context.ApkSignerPath, String.Join(" ", args)) { Logging = false };

		// do a sanitized version of logging, instead: `path-to-apksigner sign --ks... --v2-signing... sample1.apk`
		var logLine = runInfo.Arguments;
		if (!string.IsNullOrEmpty(pw))
		{
			// This masks the exact option text that was added, so the replacement has to match the
			// format used when building args above.
			logLine = logLine.Replace(pw, "--ks-pass pass:(Hidden)");
		}
		if (!string.IsNullOrEmpty(keypw))
		{
			logLine = logLine.Replace(keypw, "--key-pass pass:(Hidden)");
		}
		AAPLogger.LogAsync(runInfo.Executable + " " + logLine);

		var exitCode = RunProcess(context, runInfo, out string runOutput);
		AAPLogger.LogAsync("ExitCode:{0}\n{1}", exitCode.ToString(), runOutput);
		return exitCode == 0;
	}

	/// <summary>
	/// Finds the locations of all occurrences of an array in another array.
	/// </summary>
	/// <param name="source">Array to search</param>
	/// <param name="search">Value to find in the Array</param>
	/// <returns>List of indices of occurrences</returns>
	private static IReadOnlyList<int> FindOccurrences(byte[] source, byte[] search)
	{
		var result = new List<int>();

		// The upper bound keeps i + j inside source. When search is longer than source the loop
		// never runs and the list comes back empty.
		for (int i = 0; i <= source.Length - search.Length; i++)
		{
			bool match = true;
			for (int j = 0; j < search.Length; j++)
			{
				if (source[i + j] != search[j])
				{
					match = false;
					break;
				}
			}
			if (match)
			{
				result.Add(i);

				// Move forward by search value length minus one to avoid overlap
				i += search.Length - 1;
			}
		}

		return result;
	}

	/// <summary>
	/// Deletes the file at the given path.
	/// </summary>
	/// <returns><c>true</c>, if file was deleted, <c>false</c> otherwise.</returns>
	/// <param name="path">Path to the file to delete</param>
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
	/// Deletes the directory at the given path.
	/// </summary>
	/// <returns><c>true</c>, if directory was deleted, <c>false</c> otherwise.</returns>
	/// <param name="path">Path to the directory to delete.</param>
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
	/// Deletes the file or directory at the given path.
	/// </summary>
	/// <param name="path">Path to the file to delete.</param>
	internal static bool DeleteFileOrDirectory(string path)
	{
		if (DeleteFile(path))
		{
			return true;
		}
		return DeleteDirectory(path);
	}
	#endregion

	#region Install

	/// <summary>
	/// Install an APK on the currently connected android device using the ADB command line.
	/// The APK can be a standalone APK generally produced by Unity, or an input AAB that has been converted
	/// to an APKS. The CLI will generate an APKS file for the install of an AAB. Unless there's an error,
	/// for an AAB the APKS file used for installing will be deleted.
	/// </summary>
	/// <param name="path">Path to an .apk or .aab to install. An APK is installed with
	/// <code>adb -s device install path/to.apk</code>.</param>
	/// <param name="signingInformation">Signing information that uses a keystore reference and required passwords.</param>
	public static void Install(AAPContext context, string path, SigningInformation signingInformation)
	{
		try
		{
			AAPLogger.CreateDefaultEntry("Installing '{0}'", path);

			// With no keystore, the debug keystore is used. This only matters for .aab, because
			// .apk install does not sign.
			if (string.IsNullOrEmpty(signingInformation.keyStore))
			{
				signingInformation = SigningInformation.GetDebugSignInformation(context);
			}

			var ext = Path.GetExtension(path);
			if (ext.Equals(".apk", StringComparison.InvariantCultureIgnoreCase))
			{
				InstallApk(context, path);
			}
			else if (ext.Equals(".aab", StringComparison.InvariantCultureIgnoreCase))
			{
				InstallAab(context, path, signingInformation);
			}
			else
			{
				AAPLogger.LogAsync("The path '{0}' needs to point to .apk or .aab", path);
			}
		}
		catch (Exception exception)
		{
			AAPLogger.LogAsync("Exception caught");
			AAPLogger.LogAsync(exception.ToString());
		}
	}

	/// <summary>
	/// Any non-zero exit code becomes an exception. Install catches it and logs it.
	/// </summary>
	private static string RunADBCommand(AAPContext context, string command, string errorMessage)
	{
		var exitCode = RunProcess(context, context.AndroidDebugBridgePath, command, string.Empty, out string runOutput);
		AAPLogger.LogAsync("ExitCode:{0}\n{1}", exitCode.ToString(), runOutput);
		if (exitCode != 0)
		{
			throw new Exception(errorMessage);
		}

		return runOutput;
	}

	private static string GetAndroidDevice(AAPContext context)
	{
		var queryResults = RunADBCommand(context, $"devices", "Failed to query android devices");
		var results = queryResults.Split(new[] { "\r", "\n" }, StringSplitOptions.RemoveEmptyEntries).ToList();
		// The first line of "adb devices" is a header. If only one line comes back, no device is
		// listed.
		if (results.Count == 1)
		{
			throw new Exception($"No android devices connected?\n{queryResults}");
		}

		// The serial of the first listed device is used, so when several are connected the choice
		// depends on adb's ordering.
		return results[1].Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries)[0];
	}

	internal static void InstallApk(AAPContext context, string path)
	{
		var device = GetAndroidDevice(context);
		var command = $"-s {device} install \"{path}\"";
		RunADBCommand(context, command, $"Failed to install '{path}'");
	}

	/// <summary>
	/// Builds an APKS file using bundle tool from the specified bundle and signing information.
	/// </summary>
	/// <param name="bundlePath">The path to the bundle on disk.</param>
	/// <param name="apksPath">The path where to build the apks files.</param>
	/// <param name="info">The signing information used to sign the apks file.</param>
	/// <param name="output">Whatever the process wrote, stdout and stderr.</param>
	/// <returns>The exit code from the process running bundle tool.</returns>
	public static int BuildBundleApks(AAPContext context, string bundlePath, string apksPath, SigningInformation info, out string output)
	{
		var args = new List<string>(new[]
		{
			$"-jar \"{context.BundleToolJarPath}\"",
			"build-apks",
			$"--bundle=\"{bundlePath}\"",
			$"--output=\"{apksPath}\"",
		});
		if (!string.IsNullOrEmpty(info.keyStore))
		{
			args.Add($"--ks=\"{info.keyStore}\"");
		}
		string pw = string.Empty;
		if (!string.IsNullOrEmpty(info.keyStorePassword))
		{
			pw = $"--ks-pass=pass:\"{info.keyStorePassword}\"";
			args.Add(pw);
		}
		if (!string.IsNullOrEmpty(info.keyAlias))
		{
			args.Add($"--ks-key-alias=\"{info.keyAlias}\"");
		}
		string keypw = string.Empty;
		if (!string.IsNullOrEmpty(info.keyAliasPassword))
		{
			keypw = $"--key-pass=pass:\"{info.keyAliasPassword}\"";
			args.Add(keypw);
		}
		// --local-testing marks the generated APKs for local installs.
		args.Add("--local-testing");

		// WARNING: Do not log command line - contains password in plaintext!
		RunInfo run = new RunInfo(context.JavaPath, String.Join(" ", args)) { Logging = false };

		// do a sanitized version of logging, instead: `bundletool build-apks --bundle=path-to-input.aab --output=output-file.apks --local-testing`
		var logLine = run.Arguments;
		if (!string.IsNullOrEmpty(pw))
		{
			logLine = logLine.Replace(pw, "--ks-pass=pass:\"(Hidden)\"");
		}
		if (!string.IsNullOrEmpty(keypw))
		{
			logLine = logLine.Replace(keypw, "--key-pass=pass:\"(Hidden)\"");
		}
		AAPLogger.LogAsync(run.Executable + " " + logLine);
		var exitCode = RunProcess(context, run, out output);
		return exitCode;
	}

	/// <summary>
	/// Installs an apks file on a specific android device.
	/// </summary>
	/// <param name="apksPath">The path to the apks file to install.</param>
	/// <param name="device">The android device to install it on.</param>
	/// <param name="output">Whatever the process wrote, stdout and stderr.</param>
	/// <returns>The exit code of the process that was running bundle tool.</returns>
	public static int InstallBundleApks(AAPContext context, string apksPath, string device, out string output)
	{
		// Java -jar path-to-bundletool install-apks --apks=path-to-apks --device-id=id~2 --adb="path to adb"
		var args = new List<string>(new[]
		{
			$"-jar \"{context.BundleToolJarPath}\"",
			"install-apks",
			$"--apks=\"{apksPath}\"",
			$"--device-id=\"{device}\"",
			$"--adb=\"{context.AndroidDebugBridgePath}\"",
		});
		var exitCode = RunProcess(context, context.JavaPath, String.Join(" ", args), String.Empty, out output);
		return exitCode;
	}

	/// <summary>
	/// Installs an aab file on the first connected android device.
	/// first we need to build a temporary apks file, and then install that.
	/// once this completes, delete the .apks.
	/// </summary>
	internal static void InstallAab(AAPContext context, string path, SigningInformation info)
	{
		// Java -jar path-to-bundletool build-apks --bundle=path-to-input.aab --output=output-file.apks
		// Java -jar path-to-bundletool install-apks --apks=path-to-apks --device-id=id~2 --adb="path to adb"
		var device = GetAndroidDevice(context);

		var apks = path + ".apks";
		// cleanup existing apks
		DeleteFile(apks);

		int exitCode = BuildBundleApks(context, path, apks, info, out string output);
		AAPLogger.LogAsync("ExitCode:{0}\n{1}", exitCode.ToString(), output);
		if (exitCode != 0)
		{
			// On a build failure the method returns without installing, and any partial .apks is
			// left in place.
			return;
		}

		exitCode = InstallBundleApks(context, apks, device, out output);
		// cleanup apks
		AAPLogger.LogAsync("ExitCode:{0}\n{1}", exitCode.ToString(), output);
		// The .apks is deleted after install whether or not installing succeeded.
		DeleteFile(apks);
	}
	#endregion

	#region Versioning
	public static bool IsASCII(string value)
	{
		// A string is ASCII only when each character takes exactly one UTF-8 byte, so the byte
		// count equals the character count.
		return Encoding.UTF8.GetByteCount(value) == value.Length;
	}

	/// <summary>
	/// Query an APK or AAB file for extracting version info. Version Code is an integer like 10, Version Name is something like 1.0.0.
	/// </summary>
	/// <param name="path">path to the apk or aab file to deserialize.</param>
	/// <param name="versionCode">Package version code as an int.</param>
	/// <param name="versionName">Package version name as a string, like 1.0.0</param>
	public static bool GetVersionInfo(AAPContext context, string path, out int versionCode, out string versionName)
	{
		// Surrounding double or single quotes are stripped first, so a quoted path passed in from
		// a command line still resolves.
		path = path.Trim('\"', '\'');
		if (!IsASCII(path))
		{
			versionCode = 0;
			versionName = string.Empty;
			AAPLogger.CreateErrorEntry("Path to {0} with non-ASCII characters is not supported.", Path.GetExtension(path));
			return false;
		}
		var ext = Path.GetExtension(path);
		versionCode = 0;
		versionName = string.Empty;
		var success = false;
		if (ext.Equals(".apk", StringComparison.InvariantCultureIgnoreCase))
		{
			AAPLogger.CreateDefaultEntry("Extracting version info from '{0}'.", path);
			success = GetVersionInfoApk(context, path, out versionCode, out versionName);
		}
		else if (ext.Equals(".aab", StringComparison.InvariantCultureIgnoreCase))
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
		var exitCode = RunProcess(context, context.Aapt2, $"dump badging \"{path}\"", String.Empty, out string output);
		AAPLogger.LogAsync("ExitCode:{0}\n{1}", exitCode.ToString(), output);
		if (exitCode == 0)
		{
			// The regex expects versionCode to come before versionName on the same line.
			// versionName stops at the first whitespace.
			var regex = new Regex(".*versionCode='(?<versionCode>\\d+)'.*versionName='(?<versionName>\\S+)'");
			var match = regex.Match(output);
			if (match.Success)
			{
				versionCode = Int32.Parse(match.Groups["versionCode"].Value);
				versionName = match.Groups["versionName"].Value;
				return true;
			}
		}
		versionCode = 0;
		versionName = string.Empty;
		return false;
	}

	private static bool GetVersionInfoAab(AAPContext context, string path, out int versionCode, out string versionName)
	{
		// Java -jar path-to-bundletool dump manifest --bundle="path-to-ipput.aab" --xpath="/manifest/@android:versionCode"
		List<string> args = new List<string>(new[]
		{
			$"-jar \"{context.BundleToolJarPath}\"",
			"dump",
			"manifest",
			$"--bundle=\"{path}\""
		});
		// versionCode starts at -1 here, while the APK path reports 0 on failure.
		versionCode = -1;
		versionName = string.Empty;
		// The bundle is queried twice, once per attribute. An output that is not an integer makes
		// Int32.Parse throw rather than return false.
		int exitCode = RunProcess(context, context.JavaPath, String.Join(" ", args) + " --xpath=/manifest/@android:versionCode", String.Empty, out string output);
		AAPLogger.LogAsync("ExitCode:{0}\n{1}", exitCode.ToString(), output);
		if (exitCode == 0)
		{
			output = output.Trim();
			versionCode = Int32.Parse(output);
		}
		else
		{
			return false;
		}
		// The raw process output is used as the name, so when this call fails versionName holds
		// the error text.
		exitCode = RunProcess(context, context.JavaPath, String.Join(" ", args) + " --xpath=/manifest/@android:versionName", String.Empty, out versionName);
		versionName = versionName.Trim();
		AAPLogger.LogAsync("ExitCode:{0}\n{1}", exitCode.ToString(), versionName);
		return exitCode == 0;
	}
	#endregion
}
