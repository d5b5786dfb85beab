using System.Collections;
using UnityEngine;
using UnityEngine.UIElements;

// Handles flow logic for the UI
public class MacUIHandler : PatcherUIHandlerBase
{
    // zero-alloc data bindings are in PatchDataSourceBase
    // any data not in that data class should be here

    TextField m_ApplicationPathTextField;

    /// <summary>
    /// The cast assumes the base binding data is always an MPDataSource; any other type throws on
    /// first access.
    /// </summary>
    MPDataSource m_MacDataSource => (MPDataSource)m_PatchBindingData;

    public override void OnEnable()
    {
        base.OnEnable();

        var root = GetComponent<UIDocument>();

        m_ApplicationPathTextField = root.rootVisualElement.Q("application-path-text-field") as TextField;

        RegenerateLogOutput(m_PatchBindingData);

        m_PatchButton?.RegisterCallback<ClickEvent>((evt) => StartCoroutine(HandlePatch()));

        m_BrowseApplicationButton?.RegisterCallback<ClickEvent>((evt) =>
        {
            // The extension filter is passed as one comma-joined string rather than as separate
            // array entries.
            PatchHelpers.OpenFile(ref m_MacDataSource.pickedFilePath, new[] { "app,dylib" });
        });

        m_RevealApplicationButton?.RegisterCallback<ClickEvent>((evt) =>
        {
            PatchHelpers.OpenDirectory(m_MacDataSource.applicationDirectoryPath);
        });

        m_ApplicationPathTextField?.RegisterValueChangedCallback(_ =>
        {
            PatchHelpers.RemoveRequiredFieldDecoration(k_RequiredFieldClassName, m_ApplicationPathTextField);
        });

        // Next handle the edge case where a user populated an invalid field with text and then tried to Patch
        // In this case we want to remove the highlight once they focus the field again
        m_ApplicationPathTextField?.RegisterCallback<FocusInEvent>((evt) =>
        {
            PatchHelpers.RemoveRequiredFieldDecoration(k_RequiredFieldClassName, m_ApplicationPathTextField);
        });
    }

    public IEnumerator HandlePatch()
    {
        PatchHelpers.RemoveRequiredFieldDecoration(k_RequiredFieldClassName, m_ApplicationPathTextField);

        ClearResults();
        PrepareLogs();

        if (!ValidateRequiredFields())
        {
            FinalizeLogs(); // to flush the required fields log out the logger
            yield break;
        }

        m_PatchBindingData.patchStatus = PatchStatus.INPROGRESS;
        m_PatchBindingData.progressBarVal = 0;
        m_PatchBindingData.patchOperationElapsedTime = 0;
        float patchProgress = 0f;
        float startTime = Time.time;

        // Keeps the player loop running while the window is unfocused, so the patch coroutine
        // continues to advance. The finally block always resets it.
        Application.runInBackground = true;

        yield return VersionChecker.CheckForNewerVersionAndLog();

        try
        {
            PrepareLogs();
            var input = new MacPatcher.PatchInput
            {
                PickedFilePath = m_MacDataSource.pickedFilePath.Trim('"', '\''),
                SkipSigning = m_MacDataSource.skipSigning
            };

            // The callback writes into the captured local, which the loop below reads after each
            // step to drive the progress bar.
            var enumerator = MacPatcher.Patch(input, m_PatchResult, (progress) => patchProgress = progress);
            while (enumerator.MoveNext())
            {
                UpdateProgressAnimation(patchProgress, Time.time - startTime);
                UpdateLogs();
                yield return enumerator.Current;
            }

            // Reached only when the patcher finishes without throwing. On an exception the bar
            // stays where it was, but the finally block still sets the status.
            m_PatchBindingData.progressBarVal = 100;
        }
        finally
        {
            Application.runInBackground = false;

            // NotFound is checked first, so it outranks Success when both are set.
            m_PatchBindingData.patchStatus =
                m_PatchResult.PatchNotFound ? PatchStatus.NOT_FOUND :
                    m_PatchResult.Success ? PatchStatus.SUCCESS :
                        PatchStatus.FAILURE;
            FinalizeLogs();
        }
    }

    protected override bool ValidateRequiredFields()
    {
        // Check all the base field, plus the ones on our derived types
        if (base.ValidateRequiredFields() &&
            m_MacDataSource.RequiredFieldsArePopulated())
        {
            return true;
        }

        // At least one required field was not populated
        AAPLogger.CreateErrorEntry("Missing required fields");
        AAPLogger.LogAsync("Application Path is invalid. Application Path should point to valid macOS application or macOS application .dylib and must not be empty.");
        PatchHelpers.AddRequiredFieldDecoration(k_RequiredFieldClassName, m_ApplicationPathTextField);
        return false;
    }

    protected override void ClearResults()
    {
        base.ClearResults();
        m_MacDataSource.ClearResults();
    }
}
