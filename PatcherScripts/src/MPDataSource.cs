/*
 * Holds the bindable state for the macOS patcher form: the picked path, the skip-signing flag, and
 * derived properties that enable the reveal button and give the folder it opens. ClearForm resets
 * the user's inputs and ClearResults resets the inherited result and log fields, so results can be
 * wiped before a run while the picked path is kept.
 */
using System.IO;
using Unity.Properties;
using UnityEngine;

[CreateAssetMenu(fileName = "MPDataSource ", menuName = "Scriptable Objects/MPDataSource ")]
public class MPDataSource : PatchDataSourceBase
{
    // data needed for binding. We create a wrapper around the patcher that uses strongly typed properties for zero-alloc data binding to the UI

    [CreateProperty] public string pickedFilePath;
    [CreateProperty] public bool skipSigning;

    public string applicationDirectoryPath
    {
        get
        {
            if (string.IsNullOrEmpty(pickedFilePath))
                return string.Empty;

            // Surrounding quotes and a trailing slash are removed first, so a dragged-in
            // "/Apps/Game.app/" gives "/Apps", the folder holding the bundle, rather than the
            // bundle itself.
            return Path.GetDirectoryName(pickedFilePath.Trim('"').TrimEnd('/', '\\'));
        }
    }

    [CreateProperty]
    public bool enableRevealButton => noActionInProgress && hasValidApplicationPath;
    public bool hasValidApplicationPath => !string.IsNullOrEmpty(pickedFilePath) && PatchHelpers.FileOrDirectoryExists(pickedFilePath.Trim('"').TrimEnd('/', '\\'));

    public void ClearAllData()
    {
        ClearForm();
        ClearResults();
    }

    public void ClearForm()
    {
        pickedFilePath = string.Empty;
        skipSigning = false;
    }

    public void ClearResults()
    {
        progressBarVal = 0.0f;
        patchOperationElapsedTime = 0.0f;
        patchStatus = PatchStatus.NONE;
        logEntries?.Clear();
        logsFoldoutOpen = false;
    }

    public override bool RequiredFieldsArePopulated()
    {
        return !string.IsNullOrEmpty(pickedFilePath);
    }
}
