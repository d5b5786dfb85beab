using System.IO;

// https://protobuf.dev/
// https://github.com/protocolbuffers/protobuf
// https://github.com/protocolbuffers/protobuf/releases
static class AAPProtoc
{
    /// <summary>
    /// Runs the tool through a shell so stdin and stdout can be redirected to files; the nested
    /// quoting keeps paths with spaces intact.
    /// </summary>
    static int RunProcess(AAPContext context, string executable, string args, string workingDirectory, string inputFile, string outputFile, out string output)
    {
        if (context.IsWindows)
        {
            args = $"/c \"\"{executable}\" {args} < \"\"\"{inputFile}\"\"\" > \"\"\"{outputFile}\"\"\"\"";
            executable = "cmd";
        }
        else
        {
            // .NET splits the arguments by its own rules, not a shell's, so the script is one
            // double-quoted argument with its inner quotes escaped.
            args = $"-c \"\\\"{executable}\\\" {args} < \\\"{inputFile}\\\" > \\\"{outputFile}\\\"\"";
            executable = "bash";
        }
        return AAPUtilities.RunProcess(context, executable, args, workingDirectory, out output);
    }

    /// <summary>
    /// Converts a protobuf XmlNode to text; Resources.proto is resolved from ProtocConfigDirectory,
    /// the working directory.
    /// </summary>
    internal static bool ProtocDecode(AAPContext context, string inputPath, string outputPath)
    {
        string protocArgs = "--decode=aapt.pb.XmlNode Resources.proto";
        int exitCode = RunProcess(context, context.ProtocPath, protocArgs, context.ProtocConfigDirectory, inputPath, outputPath, out string output);
        // On failure protoc's message may be in the redirected output file, so it is appended to
        // the log.
        if (exitCode != 0 && File.Exists(outputPath))
            output += "\n" + File.ReadAllText(outputPath); // read actual error stored in the file
        AAPLogger.LogAsync("ExitCode:{0}\n{1}", exitCode.ToString(), output);
        return exitCode == 0;
    }

    internal static bool ProtocEncode(AAPContext context, string inputPath, string outputPath)
    {
        string protocArgs = "--encode=aapt.pb.XmlNode Resources.proto";
        int exitCode = RunProcess(context, context.ProtocPath, protocArgs, context.ProtocConfigDirectory, inputPath, outputPath, out string output);
        if (exitCode != 0 && File.Exists(outputPath))
            output += "\n" + File.ReadAllText(outputPath); // read actual error stored in the file
        AAPLogger.LogAsync("ExitCode:{0}\n{1}", exitCode.ToString(), output);
        return exitCode == 0;
    }
}
