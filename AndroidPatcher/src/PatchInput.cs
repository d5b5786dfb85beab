using System;

[Serializable]
public class PatchInput
{
    /// <summary>
    /// Zero or a negative value means keep the package's existing version code.
    /// </summary>
    public int VersionCode;
    public string VersionName;
    public string Path;
    public SigningInformation SigningInfo = new SigningInformation();
    public bool CleanupIntermediateItems = true;
}
