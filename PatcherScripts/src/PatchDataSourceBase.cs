/*
 * Holds the state that the patcher UI binds to: patch status, progress, elapsed time, log entries
 * and localized strings. It also derives read-only display values from that state. The progress
 * bar and spinner show (Flex) only while the status is INPROGRESS, and result text comes from
 * localizedStrings. Derived classes can override the required-field check, spinner visibility and
 * the idle flag.
 */
using System;
using System.Collections.Generic;
using Unity.Properties;
using UnityEngine;
using UnityEngine.UIElements;


public class PatchDataSourceBase : ScriptableObject
{
    public PatchStatus patchStatus;    
    public float patchOperationElapsedTime;

    [SerializeField]
    public PatcherLocalizedStrings localizedStrings;
    [CreateProperty]
    public Language language
    {
        get => localizedStrings.language;
        set => localizedStrings.language = value;
    }

    public List<LogEntry> logEntries;
    [CreateProperty]
    public float progressBarVal;
    [CreateProperty]
    public bool logsFoldoutOpen;
    const float k_SpinAnimSpeed = 180;
    [CreateProperty]
    public StyleColor resultsStatusDisplayColor => PatchHelpers.GetColorForStatus(patchStatus);
    [CreateProperty]
    public string resultStatusDisplay => localizedStrings.GetString(patchStatus);
    /// <summary>
    /// Without a localized strings asset only the bare application version is shown; otherwise the
    /// translated "Version" label, a space, then the version.
    /// </summary>
    [CreateProperty]
    public string version => localizedStrings != null ? localizedStrings.GetLocalizedString("Version") + " " + Application.version : Application.version;
    /// <summary>
    /// Rotation grows at 180 degrees per second of elapsed time, so 0.5 s gives 90 and 2 s gives a
    /// full 360.
    /// </summary>
    public float spinRotationDegrees => patchOperationElapsedTime * k_SpinAnimSpeed;

    public virtual bool RequiredFieldsArePopulated() => true;

    [CreateProperty]
    public DisplayStyle progressBarDisplay => patchStatus == PatchStatus.INPROGRESS ? DisplayStyle.Flex : DisplayStyle.None;
    [CreateProperty]
    public virtual DisplayStyle spinnerDisplay => progressBarDisplay;
    [CreateProperty]
    public DisplayStyle outdatedVersionWarningDisplayStyle => displayOutdatedVersionWarning ? DisplayStyle.Flex : DisplayStyle.None;
    [CreateProperty]
    public string outdatedPatcherVersionWarning => $"<u><a href=\"{VersionChecker.GetPatcherDownloadURL()}\">{string.Format(localizedStrings.GetLocalizedString("A newer version of the Unity Application Patcher is available: {0}"), latestPatcherVersion)}</a></u>";
    /// <summary>
    /// Reading this property fills latestPatcherVersion through the out argument; the warning text
    /// above reads that field but does not refresh it itself.
    /// </summary>
    public bool displayOutdatedVersionWarning => VersionChecker.TryGetNewerVersion(out latestPatcherVersion);
    public string latestPatcherVersion;
    [CreateProperty]
    public virtual bool noActionInProgress => patchStatus != PatchStatus.INPROGRESS;
}
