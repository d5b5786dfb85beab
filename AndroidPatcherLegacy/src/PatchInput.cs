/// <summary>
/// Options for one patch run. Zero or negative version codes and empty version names leave the
/// package's values as they are.
/// </summary>
[System.Serializable]
public class PatchInput
{
    /// <summary>
    ///  The new versionCode to be used in patched apk (Used if > 0)
    /// </summary>
    public int VersionCode;

    /// <summary>
    /// The new versionName to be used in patched apk (Used if non null or empty)
    /// </summary>
    public string VersionName;

    /// <summary>
    /// The path to the apk or aab to patch
    /// </summary>
    public string Path;

    /// <summary>
    /// The information to sign the apk with (Defaults to debug signing if not provided)
    /// </summary>
    public SigningInformation SigningInfo = new SigningInformation();

    /// <summary>
    /// Should clean up intermediate files (good when debugging to investigate outputs)
    /// </summary>
    public bool CleanupIntermediateItems = true;
}
