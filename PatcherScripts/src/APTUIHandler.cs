/*
 * Connects a UI Toolkit document to an APTDataSource. OnEnable looks up named elements and
 * registers click, focus and value-changed callbacks, and builds a standalone context that every
 * AAP call receives through GetActiveContext. Patching and installing run as coroutines: each
 * starts a worker thread, then once per frame updates progress and logs until the thread clears a
 * local running flag. Results are written into the data source, and its bound properties then
 * enable or show buttons. Version queries run synchronously inside the click handler.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;
using UnityEngine.UIElements;

public class APTUIHandler : PatcherUIHandlerBase
{
    [SerializeField]
    protected PatchInput m_PatchInput;

    /// <summary>
    /// Created in OnEnable from the streaming assets path and a Windows flag, and handed out by
    /// GetActiveContext.
    /// </summary>
    protected AAPStandaloneContext m_StandaloneContext;

    Button m_ClearFormButton;
    Button m_InstallButton;
    Button m_BrowseKeystoreButton;
    Button m_RevealPatchButton;

    TextField m_ApplicationPathTextField;
    IntegerField m_VersionCodeIntegerField;
    Button m_QueryVersionButton;

    /// <summary>
    /// Casts the base binding data on every access, so that asset must be an APTDataSource or the
    /// cast throws.
    /// </summary>
    APTDataSource m_AndroidBindingData => (APTDataSource)m_PatchBindingData;

    public override void OnEnable()
    {
        base.OnEnable();

        if (m_PatchInput == null)
        {
            m_PatchInput = new PatchInput();
        }

        bool onWindows = PatchHelpers.IsWindows();
        m_StandaloneContext = new AAPStandaloneContext(Application.streamingAssetsPath, onWindows);

        UIDocument document = GetComponent<UIDocument>();

        // Q finds elements by name, and `as` yields null for a missing or wrongly typed element,
        // which is why every registration below uses ?. to skip it.
        m_ClearFormButton = document.rootVisualElement.Q("clear-form-button") as Button;
        m_InstallButton = document.rootVisualElement.Q("install-button") as Button;
        m_BrowseKeystoreButton = document.rootVisualElement.Q("browse-keystore-button") as Button;
        m_RevealPatchButton = document.rootVisualElement.Q("reveal-patch-button") as Button;

        m_ApplicationPathTextField = document.rootVisualElement.Q("application-path-text-field") as TextField;
        m_VersionCodeIntegerField = document.rootVisualElement.Q("version-code-integer-field") as IntegerField;
        m_QueryVersionButton = document.rootVisualElement.Q("query-version-button") as Button;

        RegenerateLogOutput(m_PatchBindingData);

        m_ClearFormButton?.RegisterCallback<ClickEvent>(ClearForm);
        // Patch and install run as coroutines so they can yield each frame while their worker
        // thread runs.
        m_PatchButton?.RegisterCallback<ClickEvent>(_ => StartCoroutine(HandlePatch()));
        m_InstallButton?.RegisterCallback<ClickEvent>(_ => StartCoroutine(InstallPatch()));
        // The chosen file is written by ref straight into the data source field, with the picker
        // limited to the listed extensions.
        m_BrowseApplicationButton?.RegisterCallback<ClickEvent>(_ => PatchHelpers.OpenFile(ref m_AndroidBindingData.applicationPath, new[] { "apk", "aab" }));
        m_BrowseKeystoreButton?.RegisterCallback<ClickEvent>(_ => PatchHelpers.OpenFile(ref m_AndroidBindingData.keystore, new[] { "keystore", "jks" }));
        m_RevealApplicationButton?.RegisterCallback<ClickEvent>(_ => PatchHelpers.OpenDirectory(m_AndroidBindingData.applicationDirectoryPath));
        m_RevealPatchButton?.RegisterCallback<ClickEvent>(_ => PatchHelpers.OpenDirectory(m_AndroidBindingData.resultsDirectoryPath));

        m_ApplicationPathTextField?.RegisterValueChangedCallback(evt =>
        {
            // Only a change raised by the text field itself resets the queried code and name,
            // hiding stale version info for a different package.
            if (evt.target is TextField)
            {
                m_AndroidBindingData.queriedVersionCode = 0;
                m_AndroidBindingData.queriedVersionName = string.Empty;
                // Clear any fields that were flagged as missing when a value becomes present.
                PatchHelpers.RemoveRequiredFieldDecoration(k_RequiredFieldClassName, m_ApplicationPathTextField);
            }
        });

        m_VersionCodeIntegerField?.RegisterValueChangedCallback(_ =>
        {
            // Clear any fields that were flagged as missing when a value becomes present.
            PatchHelpers.RemoveRequiredFieldDecoration(k_RequiredFieldClassName, m_VersionCodeIntegerField);
        });

        m_ApplicationPathTextField?.RegisterCallback<FocusInEvent>(_ =>
        {
            // Clear any fields that were flagged as missing when a value becomes present.
            PatchHelpers.RemoveRequiredFieldDecoration(k_RequiredFieldClassName, m_ApplicationPathTextField);
        });

        m_VersionCodeIntegerField?.RegisterCallback<FocusInEvent>(_ =>
        {
            // Clear any fields that were flagged as missing when a value becomes present.
            PatchHelpers.RemoveRequiredFieldDecoration(k_RequiredFieldClassName, m_VersionCodeIntegerField);
        });

        m_QueryVersionButton?.RegisterCallback<ClickEvent>(QueryVersion);
    }

    /// <summary>
    /// Resumes at the end of the current frame, so a button disabled by a click accepts no further
    /// clicks until then.
    /// </summary>
    internal static IEnumerator ReenableNextFrame(VisualElement e)
    {
        yield return new WaitForEndOfFrame();
        e.enabledSelf = true;
    }

    /// <summary>
    /// Decorations, results and logs are reset before validation, so a failed validation logs into
    /// a fresh section and ends before the status becomes in-progress.
    /// </summary>
    public IEnumerator HandlePatch()
    {
        // clear invalid field indicators and logs
        PatchHelpers.RemoveRequiredFieldDecoration(k_RequiredFieldClassName, m_ApplicationPathTextField, m_VersionCodeIntegerField);
        ClearResults();
        PrepareLogs();
        if (!ValidateRequiredFields())
        {
            FinalizeLogs();
            yield break;
        }
        // Copies the form into m_PatchInput before the worker thread starts reading it.
        PatchHelpers.PopulatePatchInputData(m_AndroidBindingData, m_PatchInput);
        try
        {
            m_PatchBindingData.patchStatus = PatchStatus.INPROGRESS;
            m_PatchBindingData.progressBarVal = 0f;
            m_PatchBindingData.patchOperationElapsedTime = 0.0f;

            float patchProgress = 0f;

            var startTime = Time.time;

            // make sure our background thread can run while the editor is out of focus
            Application.runInBackground = true;

            // need at least one update to make the UI process the assignment and show the spinner.
            bool running = true;

            // Waits for the nested version-check coroutine to finish before patching begins.
            yield return VersionChecker.CheckForNewerVersionAndLog();

            // The progress callback runs on the worker thread, so it writes patchProgress under
            // lock(this), and the polling loop reads it under the same lock; running is cleared
            // once Patch returns.
            var task = new Thread(() =>
            {
                m_PatchResult = AAPMain.Patch(GetActiveContext(), m_PatchInput, (string message, float progress) =>
                {
                    lock (this)
                    {
                        patchProgress = progress;
                    }
                });
                running = false;
            });

            task.Start();

            // The loop checks running only after yielding, so it runs at least once and keeps
            // updating logs until the thread finishes.
            do
            {
                lock (this)
                {
                    UpdateProgressAnimation(patchProgress, Time.time - startTime);
                }
                UpdateLogs();
                yield return null;
            } while (running);

            // The cached result feeds InstallPatch, and resultsStatus drives canStartInstall.
            m_AndroidBindingData.cachedPatchResult = m_PatchResult;
            m_AndroidBindingData.resultsStatus = m_PatchResult.Success;
            // A result with Success and PatchNotFound both true still enables install, but it sets
            // no results path and opens no folder; its status becomes WARNING.
            if (m_PatchResult.Success && !m_PatchResult.PatchNotFound)
            {
                m_AndroidBindingData.resultsPath = m_PatchResult.Path;
                PatchHelpers.OpenDirectory(m_AndroidBindingData.applicationDirectoryPath);
            }
        }
        finally
        {
            Application.runInBackground = false; // indirectly reset by the finally block even in case of exception.
            // PatchNotFound takes precedence over Success when choosing the final status.
            m_PatchBindingData.patchStatus = m_PatchResult.PatchNotFound ? PatchStatus.WARNING : m_PatchResult.Success ? PatchStatus.SUCCESS : PatchStatus.ERROR;
            FinalizeLogs();
        }
    }

    /// <summary>
    /// Does nothing when the event target is not a VisualElement; otherwise it disables the element
    /// and re-enables it through ReenableNextFrame.
    /// </summary>
    void TemporarilyDisableButton(ClickEvent evt)
    {
        if (evt.target is not VisualElement element)
        {
            return;
        }
        element.enabledSelf = false;
        StartCoroutine(ReenableNextFrame(element));
    }

    /// <summary>
    /// The cached result is read once at the start; with no result, the coroutine ends without
    /// logging or finalizing anything.
    /// </summary>
    IEnumerator InstallPatch()
    {
        var currentPatchResult = m_AndroidBindingData.cachedPatchResult;

        if (currentPatchResult == null)
        {
            yield break;
        }

        try
        {
            PatchHelpers.CollapseAllEntries(m_PatchBindingData.logEntries);
            // Setting this makes noActionInProgress false and keeps the spinner visible until the
            // finally block resets it.
            m_AndroidBindingData.installInProgress = true;

            var startTime = Time.time;

            // make sure our background thread can run while the editor is out of focus
            Application.runInBackground = true;

            // need at least one update to make the UI process the assignment and show the spinner.
            bool running = true;

            var task = new Thread(() =>
            {
                AAPUtilities.Install(GetActiveContext(), currentPatchResult.Path, currentPatchResult.SigningInformation);
                running = false;
            });
            task.Start();

            do
            {
                lock (this)
                {
                    // Progress stays fixed at 1 because the install call reports no progress.
                    UpdateProgressAnimation(1f, Time.time - startTime);
                }
                UpdateLogs();
                yield return null;
            } while (running);
        }
        finally
        {
            Application.runInBackground = false; // indirectly reset by the finally block even in case of exception.
            m_AndroidBindingData.installInProgress = false;
            FinalizeLogs();
        }
    }

    /// <summary>
    /// The text check catches an empty integer box, which RequiredFieldsArePopulated would accept
    /// as version code 0.
    /// </summary>
    protected override bool ValidateRequiredFields()
    {
        bool requiredFieldsArePopulated = base.ValidateRequiredFields() &&
            m_AndroidBindingData.RequiredFieldsArePopulated() &&
            !string.IsNullOrEmpty(m_VersionCodeIntegerField.text);

        if (requiredFieldsArePopulated)
        {
            return true;
        }

        AAPLogger.CreateErrorEntry("Missing required fields");
        if (string.IsNullOrEmpty(m_AndroidBindingData.applicationPath))
        {
            AAPLogger.LogAsync("Application Path is invalid. Application Path should point to valid .apk or .aab and must not be empty.");
            PatchHelpers.AddRequiredFieldDecoration(k_RequiredFieldClassName, m_ApplicationPathTextField);
        }
        // Checked independently of the path test, so both fields can be flagged in one pass.
        if (m_AndroidBindingData.versionCode < 0 || string.IsNullOrEmpty(m_VersionCodeIntegerField.text))
        {
            AAPLogger.LogAsync("Version Code is invalid. Version Code should be a positive integer that is greater than the existing Version Code.");
            AAPLogger.LogAsync("If existing Version Code is unknown, use the Query Version button to display it.");
            PatchHelpers.AddRequiredFieldDecoration(k_RequiredFieldClassName, m_VersionCodeIntegerField);
        }

        return false;
    }

    /// <summary>
    /// Runs synchronously on the main thread, unlike patch and install; its finally block finalizes
    /// logs on every exit, including the early return.
    /// </summary>
    void QueryVersion(ClickEvent evt)
    {
        try
        {
            m_PatchBindingData.logsFoldoutOpen = true;
            // clear invalid field indicators
            PatchHelpers.RemoveRequiredFieldDecoration(k_RequiredFieldClassName, m_ApplicationPathTextField, m_VersionCodeIntegerField);
            if (string.IsNullOrEmpty(m_AndroidBindingData.applicationPath))
            {
                AAPLogger.CreateErrorEntry("Missing required fields");
                AAPLogger.LogAsync("Application Path is invalid. Application Path should point to valid .apk or .aab and must not be empty.");
                PatchHelpers.AddRequiredFieldDecoration(k_RequiredFieldClassName, m_ApplicationPathTextField);
                return;
            }
            // The button is disabled only after the path check passes, so a missing path leaves it
            // clickable.
            TemporarilyDisableButton(evt);
            PatchHelpers.CollapseAllEntries(m_PatchBindingData.logEntries);
            // Queried values change only when the lookup succeeds; on failure the previous values
            // remain displayed.
            if (AAPUtilities.GetVersionInfo(GetActiveContext(),
                    m_AndroidBindingData.applicationPath,
                    out int qVersionCode,
                    out string qVersionName))
            {
                m_AndroidBindingData.queriedVersionCode = qVersionCode;
                m_AndroidBindingData.queriedVersionName = qVersionName;
            }
        }
        finally
        {
            FinalizeLogs();
        }
    }

    void ClearForm(ClickEvent evt)
    {
        m_AndroidBindingData.ClearForm();
    }

    /// <summary>
    /// The base results are cleared first, then the data source's results, logs and progress.
    /// </summary>
    protected override void ClearResults()
    {
        base.ClearResults();
        m_AndroidBindingData.ClearResults();
    }

    AAPContext GetActiveContext()
    {
        return m_StandaloneContext;
    }
}
