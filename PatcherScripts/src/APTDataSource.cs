/*
 * Holds the state of an Android patching form: the app path, the requested version code and name,
 * signing keystore fields, and the outcome of a patch run. Fields marked CreateProperty are
 * exposed to UI Toolkit data binding. Derived properties turn this state into button enablement
 * and DisplayStyle switches; for example, the keystore fields hide while the keystore is empty.
 * Queried version values come from a version lookup, and ClearForm and ClearResults reset the
 * input and output halves separately.
 */
using System;
using System.IO;
using UnityEngine;
using UnityEngine.UIElements;
using Unity.Properties;

[CreateAssetMenu(fileName = "APTDataSource ", menuName = "Scriptable Objects/APTDataSource ")]
public class APTDataSource : PatchDataSourceBase
{
    [CreateProperty]
    public string applicationPath;

    [CreateProperty]
    public int versionCode;

    [CreateProperty]
    public string versionName;

    public int queriedVersionCode;
    public string queriedVersionName;

    [CreateProperty]
    public string keystore;

    [CreateProperty]
    public string keystorePassword;

    [CreateProperty]
    public string keyAlias;

    [CreateProperty]
    public string keyAliasPassword;

    [CreateProperty]
    public string resultsPath;

    [CreateProperty]
    public bool resultsStatus;

    /// <summary>
    /// Surrounding quotes and trailing separators are stripped before the parent is taken, so a
    /// quoted "C:/apps/game.apk" or a folder path ending in a slash both give the folder that
    /// contains them; null or empty gives an empty string.
    /// </summary>
    public string applicationDirectoryPath => applicationPath is not null and not "" ? Path.GetDirectoryName(applicationPath.Trim('\"').TrimEnd('/', '\\')) : string.Empty;

    [CreateProperty]
    public bool enableRevealButton => noActionInProgress && hasValidApplicationPath;

    /// <summary>
    /// Uses the same trimming as applicationDirectoryPath, so a pasted quoted path still counts as
    /// existing.
    /// </summary>
    public bool hasValidApplicationPath => !string.IsNullOrEmpty(applicationPath) && PatchHelpers.FileOrDirectoryExists(applicationPath.Trim('\"').TrimEnd('/', '\\'));

    [CreateProperty]
    public string currentVersionCode => string.Format(localizedStrings.GetLocalizedString("Current version code: {0}"), queriedVersionCode);

    [CreateProperty]
    public string currentVersionName => string.Format(localizedStrings.GetLocalizedString("Current version name: {0}"), queriedVersionName);

    /// <summary>
    /// Only the exact empty string triggers this, which is what ClearForm assigns; a null keystore
    /// does not.
    /// </summary>
    public bool debugKeystoreWarning => keystore == string.Empty;

    /// <summary>
    /// Either a non-empty name or a positive code is enough; ClearForm zeroes both, which hides the
    /// version line.
    /// </summary>
    public bool displayCurrentVersionInfo => !string.IsNullOrEmpty(queriedVersionName) || queriedVersionCode > 0;

    [CreateProperty]
    public DisplayStyle debugKeystoreWarningDisplay => debugKeystoreWarning ? DisplayStyle.Flex : DisplayStyle.None;

    /// <summary>
    /// Exact inverse of debugKeystoreWarningDisplay, so either the warning or the keystore fields
    /// are shown, never both.
    /// </summary>
    [CreateProperty]
    public DisplayStyle keystoreFieldsDisplayStyle => debugKeystoreWarning ? DisplayStyle.None : DisplayStyle.Flex;

    [CreateProperty]
    public DisplayStyle currentVersionTextDisplayStyle => displayCurrentVersionInfo ? DisplayStyle.Flex : DisplayStyle.None;

    // Android Patcher Results
    public string resultsDirectoryPath => resultsPath is not null and not "" ? Path.GetDirectoryName(resultsPath.Trim('\"')) : string.Empty;

    /// <summary>
    /// Lets InstallPatch reuse the path and signing information after patching finishes;
    /// ClearResults sets it back to null.
    /// </summary>
    public PatchResult cachedPatchResult;
    public bool installInProgress;

    /// <summary>
    /// A running install counts as an action, so everything gated on noActionInProgress waits for
    /// it as well.
    /// </summary>
    public override bool noActionInProgress => !installInProgress && base.noActionInProgress;

    [CreateProperty]
    public bool canStartInstall => noActionInProgress && resultsStatus;

    /// <summary>
    /// Shows the spinner for the whole install; otherwise it follows the progress bar's visibility.
    /// </summary>
    public override DisplayStyle spinnerDisplay => installInProgress ? DisplayStyle.Flex : progressBarDisplay;

    public void ClearAllData()
    {
        ClearForm();
        ClearResults();
    }

    public void ClearForm()
    {
        applicationPath = string.Empty;
        versionCode = 0;
        versionName = string.Empty;
        queriedVersionCode = 0;
        queriedVersionName = string.Empty;
        keystore = string.Empty;
        keystorePassword = string.Empty;
        keyAlias = string.Empty;
        keyAliasPassword = string.Empty;
    }

    public void ClearResults()
    {
        resultsPath = string.Empty;
        resultsStatus = false;
        cachedPatchResult = null;
        progressBarVal = 0.0f;
        patchOperationElapsedTime = 0.0f;
        patchStatus = PatchStatus.NONE;
        logEntries?.Clear();
        logsFoldoutOpen = false;
    }

    public override bool RequiredFieldsArePopulated()
    {
        // A version code of 0 passes here; the UI handler also requires the integer field's text
        // to be non-empty.
        return !string.IsNullOrEmpty(applicationPath) && versionCode >= 0;
    }
}
