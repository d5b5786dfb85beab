/*
 * Connects a UI Toolkit page to the Windows patch flow. OnEnable finds the library path field and
 * registers the button handlers. The patch button starts HandlePatch, which validates the fields
 * and then steps the WindowsPatcher.Patch iterator, refreshing progress and logs on each step.
 * Progress passes from the patcher's callback to that loop through a captured local, and the
 * result is written back to the binding data as a status.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UIElements;

public class WPUIHandler : PatcherUIHandlerBase
{
    /// <summary>
    /// Windows Player UI Toolkit text field for the path to the UnityPlayer library.
    /// </summary>
    private TextField m_UnityPlayerPathTextField;

    /// <summary>
    /// Binding data for the Windows Player Application patcher UI Toolkit.
    /// </summary>
    private WPDataSource m_WindowsBindingData => (WPDataSource)m_PatchBindingData;

    /// <inheritdoc/>
    public override void OnEnable()
    {
        base.OnEnable();

        var uiDocument = GetComponent<UIDocument>();
        // If the document has no such field, the null-conditional calls below skip its handlers.
        m_UnityPlayerPathTextField = uiDocument.rootVisualElement.Q("unity-library-path-text-field") as TextField;

        RegenerateLogOutput(m_PatchBindingData);

        m_PatchButton?.RegisterCallback<ClickEvent>(_ => { StartCoroutine(HandlePatch()); });
        m_BrowseApplicationButton?.RegisterCallback<ClickEvent>(_ =>
        {
            // The picker writes the chosen path straight into the binding data's filePath by
            // reference, offering dll and exe files.
            PatchHelpers.OpenFile(ref m_WindowsBindingData.filePath, new [] { "dll", "exe" });
        });
        m_RevealApplicationButton?.RegisterCallback<ClickEvent>(_ =>
        {
            PatchHelpers.OpenDirectory(m_WindowsBindingData.fileDirectoryPath);
        });

        // Editing or focusing the field removes the required-field marker that a failed validation
        // adds.
        m_UnityPlayerPathTextField?.RegisterValueChangedCallback(_ => PatchHelpers.RemoveRequiredFieldDecoration(k_RequiredFieldClassName, m_UnityPlayerPathTextField));
        m_UnityPlayerPathTextField?.RegisterCallback<FocusInEvent>(_ => PatchHelpers.RemoveRequiredFieldDecoration(k_RequiredFieldClassName, m_UnityPlayerPathTextField));
    }

    /// <summary>
    /// Handles the patching process for the Unity library settings page.
    /// </summary>
    public IEnumerator HandlePatch()
    {
        PatchHelpers.RemoveRequiredFieldDecoration(k_RequiredFieldClassName, m_UnityPlayerPathTextField);
        ClearResults();
        PrepareLogs();

        // If validation fails, the logs are finalized and the coroutine ends before status or
        // progress are touched.
        if (!ValidateRequiredFields())
        {
            FinalizeLogs();
            yield break;
        }

        m_PatchBindingData.patchStatus = PatchStatus.INPROGRESS;
        m_PatchBindingData.progressBarVal = 0;
        m_PatchBindingData.patchOperationElapsedTime = 0;
        float patchProgress = 0;

        var startTime = Time.time;

        // Setting runInBackground to true keeps the patch running in the background.
        // This must be set on the main thread.
        Application.runInBackground = true;
        yield return VersionChecker.CheckForNewerVersionAndLog();

        try
        {
            PrepareLogs();

            var patchInput = new WindowsPatcher.PatchInput
            {
                PickedFilePath = m_WindowsBindingData.filePath.Trim('"', '\'')
            };

            var patchIter = WindowsPatcher.Patch(patchInput, m_PatchResult, (progress) =>
            {
                // The callback only stores the latest value, and the loop below reads it on each
                // step to drive the animation.
                lock (this)
                {
                    patchProgress = progress;
                }
            });
            while (patchIter.MoveNext())
            {
                UpdateProgressAnimation(patchProgress, Time.time - startTime);
                UpdateLogs();
                // Yielding the patcher's current value lets Unity wait on it before the next step.
                yield return patchIter.Current;
            }

            m_PatchBindingData.progressBarVal = 100;
        }
        finally
        {
            Application.runInBackground = false;
            // This runs even if the patch throws. PatchNotFound maps to ERROR; otherwise Success
            // gives SUCCESS and any other result gives NONCOMPATIBLE.
            m_PatchBindingData.patchStatus = m_PatchResult.PatchNotFound ? PatchStatus.ERROR : m_PatchResult.Success ? PatchStatus.SUCCESS : PatchStatus.NONCOMPATIBLE;

            FinalizeLogs();
        }
    }

    /// <inheritdoc/>
    protected override bool ValidateRequiredFields()
    {
        // Both the base checks and the Windows data's own check must pass, and either failure logs
        // an error and marks the path field.
        if (!base.ValidateRequiredFields() || !m_WindowsBindingData.RequiredFieldsArePopulated())
        {
            AAPLogger.CreateErrorEntry("Missing required fields");
            AAPLogger.LogAsync($"Application Path is invalid. Application Path should point to valid Windows application that contains at least one UnityPlayer.dll and must not be empty");
            PatchHelpers.AddRequiredFieldDecoration(k_RequiredFieldClassName, m_UnityPlayerPathTextField);
            return false;
        }

        return true;
    }

    /// <inheritdoc/>
    protected override void ClearResults()
    {
        base.ClearResults();
        m_WindowsBindingData.ClearResults();
    }
}
