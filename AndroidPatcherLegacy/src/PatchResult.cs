using System.Collections.Generic;
using System.IO;
using System.Linq;

/// <summary>
/// Outcome of a patch run as shown to the user: a flag, a colored message and, on success, the
/// output path and signing data.
/// </summary>
[System.Serializable]
public class PatchResult
{
    /// <summary>
    /// True if the operation completed successfully.
    /// </summary>
    public bool Success;

    /// <summary>
    /// Message to display under the progress bar.
    /// Can be healthy or an error message.
    /// </summary>
    public LogString Message;

    /// <summary>
    /// The full path to the resulting apk. Null if there was an error.
    /// </summary>
    public string Path;

    /// <summary>
    /// The information used to sign the apk. Null if there was an error.
    /// </summary>
    public SigningInformation SigningInformation;

    /// <summary>
    /// Set when no engine library needed patching. It counts as success but carries no path and
    /// uses the default color instead of the success color.
    /// </summary>
    public bool PatchNotFound;

    private void Set(
        bool success,
        string path,
        SigningInformation signingInformation,
        bool patchNotFound,
        string formatMessage,
        List<string> formatArguments = null)
    {
        // The patch-not-needed case is checked first, so it wins over both success and error
        // coloring.
        string colorCode = patchNotFound ? LogString.kHexColorDefault : (success ? LogString.kHexColorSuccess : LogString.kHexColorError);
        Success = success;
        Message = new LogString(formatMessage, formatArguments, colorCode);
        Path = path;
        // Stores a copy so later changes to the caller's signing data do not change this result.
        SigningInformation = (SigningInformation)signingInformation?.Clone();
        PatchNotFound = patchNotFound;
    }

    public static PatchResult CreateError(string message, params string[] formatArguments)
    {
        var value = new PatchResult();
        value.SetError(message, formatArguments);
        return value;
    }

    public static PatchResult CreateSuccess(string path, SigningInformation signingInformation = null)
    {
        var value = new PatchResult();
        value.SetSuccess(path, signingInformation);
        return value;
    }

    public static PatchResult CreatePatchNotNeeded()
    {
        var value = new PatchResult();
        value.SetPatchNotNeeded();
        return value;
    }

    public void SetError(string formatMessage, List<string> formatArguments = null)
    {
        Set(success: false, path: null, signingInformation: null, patchNotFound: false, formatMessage, formatArguments);
    }

    public void SetError(string formatMessage, params string[] formatArguments)
    {
        Set(success: false, path: null, signingInformation: null, patchNotFound: false, formatMessage, formatArguments?.ToList());
    }

    public void SetSuccess(string path, SigningInformation signingInformation = null, bool patchNotFound = false)
    {
        Set(success: true, path, signingInformation, patchNotFound, formatMessage: "Success");
    }
    
    public void SetPatchNotNeeded()
    {
        Set(success: true, path: null, signingInformation: null, patchNotFound: true, formatMessage: "Patch Not Needed");
    }
}
