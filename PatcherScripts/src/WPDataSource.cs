/*
 * Holds one file or folder path for the patch form plus values derived from it for UI bindings. It
 * also resets the form and result fields it inherits from PatchDataSourceBase. The derived checks
 * strip surrounding quotes and trailing slashes first, since pasted or dropped paths may carry
 * them.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO;
using Unity.Properties;
using UnityEngine;

[CreateAssetMenu]
public class WPDataSource : PatchDataSourceBase
{
    // Data Fields
    [CreateProperty] public string filePath;

    // Derived Data
    public string fileDirectoryPath => string.IsNullOrEmpty(filePath) ? string.Empty : Path.GetDirectoryName(filePath.Trim('"').TrimEnd('/', '\\'));

    // Button Triggers

    [CreateProperty] public bool enableRevealButton => noActionInProgress && hasValidApplicationPath;

    /// <summary>
    /// True when the trimmed path names an existing file or directory. enableRevealButton also
    /// requires that no action is in progress.
    /// </summary>
    public bool hasValidApplicationPath => !string.IsNullOrEmpty(filePath) && PatchHelpers.FileOrDirectoryExists(filePath.Trim('"').TrimEnd('/', '\\'));

    public void ClearAllData()
    {
        ClearForm();
        ClearResults();
    }

    public void ClearForm()
    {
        filePath = string.Empty;
    }

    public void ClearResults()
    {
        progressBarVal = 0;
        patchOperationElapsedTime = 0;
        patchStatus = PatchStatus.NONE;
        logEntries?.Clear();
        logsFoldoutOpen = false;
    }

    public override bool RequiredFieldsArePopulated()
    {
        return !string.IsNullOrEmpty(filePath);
    }
}
