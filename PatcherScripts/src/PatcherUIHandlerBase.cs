/*
 * Sets up the shared patcher screen. On enable it starts a version check, finds UI elements by
 * name in the attached UIDocument, and wires the sidebar scene switching, the log buttons and the
 * language dropdown. Derived screens run a patch through the protected helpers: PrepareLogs before
 * it starts, UpdateLogs and UpdateProgressAnimation while it runs, and FinalizeLogs at the end.
 * All of these share the m_PatchBindingData asset, whose log entries are re-rendered into the
 * PatchLogger view after each change.
 */
using System.IO;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;

public class PatcherUIHandlerBase : MonoBehaviour
{
    [SerializeField]
    protected PatchDataSourceBase m_PatchBindingData;
    public const string k_RequiredFieldClassName = "required-field";
    [SerializeField]
    protected PatchResult m_PatchResult;
    protected Button m_AndroidSidebarButton;
    protected Button m_WindowsSidebarButton;
    protected Button m_MacSidebarButton;
    protected DropdownField m_LanguageDropDown;
    protected ScrollView m_ScrollView;
    protected Button m_BrowseApplicationButton;
    protected Button m_RevealApplicationButton;
    protected Button m_PatchButton;
    protected VisualElement m_SpinAnimation;
    protected ScrollView m_LogSection;
    protected Button m_ClearLogsButton;
    protected Button m_OpenLogButton;

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterAssembliesLoaded)]
    public static void RegisterConverters()
    {
        // Runs once after assemblies load, before any scene. Unlike a global converter, this named
        // group applies only to bindings that refer to it, mapping true to green and false to red.
        var group = new ConverterGroup("Results Group");
        group.AddConverter((ref bool success) => success ? new StyleColor(Color.green) : new StyleColor(Color.red));
        ConverterGroups.RegisterConverterGroup(group);
    }


    public virtual void OnEnable()
    {
        Application.runInBackground = false;
        StartCoroutine(VersionChecker.CheckForNewerVersion());
        // Falls back to an empty error result when none was assigned, so ClearResults has an
        // object to reset.
        m_PatchResult ??= PatchResult.CreateError(string.Empty);
        var root = GetComponent<UIDocument>();
        // A missing element or wrong type leaves a field null. The sidebar buttons, the dropdown
        // and both scroll views are used below without null checks; the log buttons and the
        // spinner are optional.
        m_AndroidSidebarButton = root.rootVisualElement.Q("AndroidButton") as Button;
        m_WindowsSidebarButton = root.rootVisualElement.Q("WindowsButton") as Button;
        m_MacSidebarButton = root.rootVisualElement.Q("MacButton") as Button;
        m_LanguageDropDown = root.rootVisualElement.Q("LanguageDropdown") as DropdownField;
        m_ScrollView = root.rootVisualElement.Q("ScrollView") as ScrollView;
        m_BrowseApplicationButton = root.rootVisualElement.Q("browse-application-button") as Button;
        m_RevealApplicationButton = root.rootVisualElement.Q("reveal-application-button") as Button;
        m_PatchButton = root.rootVisualElement.Q("patch-button") as Button;
        m_LogSection = root.rootVisualElement.Q("PatchLogger") as ScrollView;
        m_SpinAnimation = root.rootVisualElement.Q("LoadingSpinner");
        m_ClearLogsButton = root.rootVisualElement.Q("clear-results-button") as Button;
        m_OpenLogButton = root.rootVisualElement.Q("open-log-button") as Button;

        // Handle sidebar navigation
        m_WindowsSidebarButton.RegisterCallback<ClickEvent>(_ =>
        {
            // Clicking the button for the scene already shown does nothing, so the screen is not
            // reloaded.
            if (SceneManager.GetActiveScene().name != "WindowsPatcherScene")
                SceneManager.LoadScene("WindowsPatcherScene");
        });
        m_MacSidebarButton.RegisterCallback<ClickEvent>(_ =>
        {
            if (SceneManager.GetActiveScene().name != "MacPatcherScene")
                SceneManager.LoadScene("MacPatcherScene");
        });
        m_AndroidSidebarButton.RegisterCallback<ClickEvent>(_ =>
        {
            if (SceneManager.GetActiveScene().name != "AndroidPatcherScene")
                SceneManager.LoadScene("AndroidPatcherScene");
        });
        m_ClearLogsButton?.RegisterCallback<ClickEvent>(_ => ClearLogs(m_PatchBindingData));
        m_OpenLogButton?.RegisterCallback<ClickEvent>(_ => PatchHelpers.OpenFileWithDefaultApp(Application.consoleLogPath));

        // Language Dropdown
        m_LanguageDropDown.choices = PatchHelpers.GetLanguageOptions(m_PatchBindingData.localizedStrings);

        // The enum value is used directly as the dropdown index and falls back to 0 when out of
        // range: with three choices, a value of 4 selects index 0. The change callback casts the
        // index back, so the choice order must follow the enum order.
        var currentLanguage = (int)m_PatchBindingData.localizedStrings.language;
        m_LanguageDropDown.index = currentLanguage <= m_LanguageDropDown.choices.Count - 1 ? currentLanguage : 0;

        m_LanguageDropDown.RegisterValueChangedCallback(_ =>
        {
            m_PatchBindingData.language = (Language)m_LanguageDropDown.index;
            // Re-rendering passes the localized strings, which now carry the new locale, so the
            // existing entries are redrawn in the chosen language.
            RegenerateLogOutput(m_PatchBindingData);
        });

        // Log speed
        m_ScrollView.mouseWheelScrollSize = PatchHelpers.GetScrollSpeed();
        m_LogSection.mouseWheelScrollSize = PatchHelpers.GetScrollSpeed();
    }

    protected void PrepareLogs()
    {
        ClearLogs(m_PatchBindingData);
        m_PatchBindingData.logsFoldoutOpen = true;
    }

    protected void UpdateLogs()
    {
        PatchHelpers.ExtractAAPLogs(m_PatchBindingData.logEntries, m_PatchBindingData.localizedStrings);
        RegenerateLogOutput(m_PatchBindingData);
    }

    protected void FinalizeLogs()
    {
        // Unlike UpdateLogs, this passes true as the last argument, then scrolls the log view to
        // its end through a coroutine.
        PatchHelpers.ExtractAAPLogs(m_PatchBindingData.logEntries, m_PatchBindingData.localizedStrings, true);

        RegenerateLogOutput(m_PatchBindingData);
        StartCoroutine(PatchHelpers.ScrollToBottom(m_LogSection));
    }

    protected void UpdateProgressAnimation(float patchProgress, float elapsedTime)
    {
        // Progress arrives as a fraction, so 0.42 becomes 42 for the bar; the elapsed time drives
        // spinRotationDegrees, where 0.5 s gives 90 degrees.
        m_PatchBindingData.progressBarVal = patchProgress * 100;
        m_PatchBindingData.patchOperationElapsedTime = elapsedTime;

        if (m_SpinAnimation != null)
        {
            m_SpinAnimation.style.rotate = new Rotate(Angle.Degrees(m_PatchBindingData.spinRotationDegrees));
        }
    }

    protected virtual void ClearLogs(PatchDataSourceBase patchBindingData)
    {
        // Clears AAPLogger as well as the bound entry list, then re-renders so the view shows no
        // entries.
        AAPLogger.Clear();
        patchBindingData.logEntries.Clear();
        RegenerateLogOutput(patchBindingData);
    }

    protected virtual void ClearResults()
    {
        ClearLogs(m_PatchBindingData);
        // Resets the result to unsuccessful, with an empty path and message and no signing
        // information.
        m_PatchResult.Success = false;
        m_PatchResult.Path = string.Empty;
        m_PatchResult.Message = string.Empty;
        m_PatchResult.SigningInformation = null;
        m_PatchResult.PatchNotFound = false;
    }

    protected virtual void RegenerateLogOutput(PatchDataSourceBase patchBindingData)
    {
        PatchHelpers.LogEntries(patchBindingData.logEntries, m_LogSection, patchBindingData.localizedStrings);
    }

    /// <summary>
    /// The default accepts everything; derived screens override it to check their own required
    /// fields.
    /// </summary>
    protected virtual bool ValidateRequiredFields() => true;
}
