/*
 * Describes the outcome of a patch: a success flag, a colored message, the output path, a copy of
 * the signing information and whether patching turned out to be unnecessary. Factory methods build
 * each kind through one Set method that picks the color from the flags.
 */
using System;
using System.Collections.Generic;
using System.Linq;

[Serializable]
public class PatchResult
{
    public bool Success;
    public LogString Message;
    public string Path;
    public SigningInformation SigningInformation;
    public bool PatchNotFound;

    void Set(bool success, string path, SigningInformation signingInformation, bool patchNotFound, string formatMessage, List<string> formatArguments = null)
    {
        // Patch-not-needed uses the default color even though Success is true; otherwise success
        // maps to the success color and failure to the error color.
        string hexColor = patchNotFound ? LogString.kHexColorDefault : (success ? LogString.kHexColorSuccess : LogString.kHexColorError);
        Success = success;
        Message = new LogString(formatMessage, formatArguments, hexColor);
        Path = path;
        // A shallow copy is stored, so later reassignments on the caller's signing object do not
        // change the result.
        SigningInformation = (SigningInformation)signingInformation?.Clone();
        PatchNotFound = patchNotFound;
    }

    public static PatchResult CreateError(string message, params string[] formatArguments)
    {
        PatchResult patchResult = new PatchResult();
        // The string array binds to the params overload of SetError, so calling with no arguments
        // gives an empty list rather than null.
        patchResult.SetError(message, formatArguments);
        return patchResult;
    }

    public static PatchResult CreateSuccess(string path, SigningInformation signingInformation = null)
    {
        PatchResult patchResult = new PatchResult();
        patchResult.SetSuccess(path, signingInformation);
        return patchResult;
    }

    public static PatchResult CreatePatchNotNeeded()
    {
        PatchResult patchResult = new PatchResult();
        patchResult.SetPatchNotNeeded();
        return patchResult;
    }

    public void SetError(string formatMessage, List<string> formatArguments = null)
    {
        Set(false, null, null, false, formatMessage, formatArguments);
    }

    public void SetError(string formatMessage, params string[] formatArguments)
    {
        Set(false, null, null, false, formatMessage, formatArguments?.ToList());
    }

    public void SetSuccess(string path, SigningInformation signingInformation = null, bool patchNotFound = false)
    {
        Set(true, path, signingInformation, patchNotFound, "Success");
    }

    public void SetPatchNotNeeded()
    {
        Set(true, null, null, true, "Patch Not Needed");
    }
}
