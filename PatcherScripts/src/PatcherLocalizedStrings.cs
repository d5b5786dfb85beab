/*
 * Connects the patcher to Unity Localization. It keeps the current translations of five result
 * labels, maps the selected locale to and from the Language enum, and looks up other entries by
 * key in the "Strings" table. Result text is cached in a private Results object that StringChanged
 * callbacks refresh, so GetString reads cached text instead of querying tables.
 */
using Unity.Properties;
using UnityEngine;
using UnityEngine.UIElements;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using UnityEngine.Localization.Tables;

[CreateAssetMenu]
public class PatcherLocalizedStrings : ScriptableObject
{
    public LocalizedString lsResultsNone;
    public LocalizedString lsResultsSuccess;
    public LocalizedString lsResultsFailed;
    public LocalizedString lsResultsInProgress;
    public LocalizedString lsResultsSkipped;
    public Locale chinese;
    public Locale english;
    public Locale japanese;
    public Locale korean;
    
    const string k_LocalizationTableName = "Strings";

    void OnEnable()
    {
        // Each string gets this object as its formatting argument, and its StringChanged handler
        // stores the new translation in the matching Results field.
        lsResultsNone.Arguments = new object[] { this };
        lsResultsNone.StringChanged += s => results.None = s;    
        lsResultsSuccess.Arguments = new object[] { this };
        lsResultsSuccess.StringChanged += s => results.Success = s;
        lsResultsFailed.Arguments = new object[] { this };
        lsResultsFailed.StringChanged += s => results.Failed = s;
        lsResultsInProgress.Arguments = new object[] { this };
        lsResultsInProgress.StringChanged += s => results.InProgress = s;
        lsResultsSkipped.Arguments = new object[] { this };
        lsResultsSkipped.StringChanged += s => results.Skipped = s;
    }

    readonly Results results = new();
    public string GetString(PatchStatus patchStatus) => results.GetString(patchStatus);

    public Language language
    {
        get
        {
            // With no locale selected, or one matching none of the four assigned locales, the
            // result is Language.Default.
            if (LocalizationSettings.SelectedLocale == null)
                return Language.Default;
            
            var locale = LocalizationSettings.SelectedLocale.Identifier;
            
            if (locale == chinese.Identifier)
                return Language.Chinese;
            else if (locale == english.Identifier)
                return Language.English;
            else if (locale == japanese.Identifier)
                return Language.Japanese;
            else if (locale == korean.Identifier)
                return Language.Korean;
            else
                return Language.Default;
        }
        set
        {
            // Language.Default and any unlisted value clear the selection by setting the locale to
            // null.
            LocalizationSettings.SelectedLocale = value switch
            {
                Language.Chinese => chinese,
                Language.English => english,
                Language.Japanese => japanese,
                Language.Korean => korean,
                _ => null
            };
        }
    }

    public string GetLocalizedString(string entryName)
    {
        var stringTable = (StringTable)LocalizationSettings.StringDatabase.GetTable(k_LocalizationTableName);
        // A missing table or a missing entry yields an empty string instead of an exception.
        if (stringTable == null || stringTable.GetEntry(entryName) == null)
            return string.Empty;
        return stringTable.GetEntry(entryName).GetLocalizedString();
    }

    /// <summary>
    /// Maps true to Bold and false to Normal. The static constructor registers it globally, so any
    /// binding from isChinese, isEnglish and the like to a FontStyle shows the selected language in
    /// bold.
    /// </summary>
    static FontStyle ConvertBoolToFontStyle(ref bool value) => value ? FontStyle.Bold : FontStyle.Normal;

    [CreateProperty]
    public bool isChinese => language == Language.Chinese;
    [CreateProperty]
    public bool isEnglish => language == Language.English;
    [CreateProperty]
    public bool isJapanese => language == Language.Japanese;
    [CreateProperty]
    public bool isKorean => language == Language.Korean;

    static PatcherLocalizedStrings()
    {
        ConverterGroups.RegisterGlobalConverter((ref bool value) => ConvertBoolToFontStyle(ref value));
    }
    
    class Results
    {
        /// <summary>
        /// All five texts start empty and stay empty until the matching StringChanged handler runs.
        /// </summary>
        public string None = string.Empty;
        public string Success = string.Empty;
        public string Failed = string.Empty;
        public string InProgress = string.Empty;
        public string Skipped = string.Empty;

        public string GetString(PatchStatus patchStatus)
        {
            // Any status other than the four listed falls back to the None text.
            return patchStatus switch {
                PatchStatus.SUCCESS => Success,
                PatchStatus.FAIL => Failed,
                PatchStatus.INPROGRESS => InProgress,
                PatchStatus.SKIPPED => Skipped,
                _ => None
            };
        }
    }
}
