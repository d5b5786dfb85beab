/*
 * Static helpers shared by the patcher screens: file pickers and OS launching, UI Toolkit foldouts
 * built from log entries, status colours, per-platform scroll speeds and toggling of
 * required-field classes. Log data flows from AAPLogger through ExtractAAPLogs into a list the
 * caller owns. LogEntries then rebuilds a ScrollView from that list, so the expansion state each
 * foldout writes back survives the next rebuild. TryCatchEnumerator wraps patch coroutines so that
 * a thrown exception becomes a log entry instead of escaping the coroutine.
 */
using SFB;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Tables;
using UnityEngine.UIElements;

public static class PatchHelpers
{
    /// <summary>
    /// GetScrollSpeed picks from these by platform. The macOS editor and player get the Mac value,
    /// the Windows editor and player get the Windows value, and every other platform gets the
    /// default.
    /// </summary>
    private const float k_ScrollSpeedDefault = 5.0f;
    private const float k_ScrollSpeedMac = 1.0f;
    private const float k_ScrollSpeedWindows = 10.0f;

    // File/Directory functions
    public static void OpenFile(ref string targetField, params string[] extensions)
    {
        // A single filter with an empty display name holds every requested extension, and the
        // panel allows only one selection.
        ExtensionFilter[] extensionList = new[] { new ExtensionFilter("", extensions) };
        string[] path = StandaloneFileBrowser.OpenFilePanel("Open File", "", extensionList, false);

        // targetField is written only when a non-empty path was chosen, so cancelling the panel
        // leaves the caller's previous value in place.
        if (path.Length > 0 && path[0] != "")
        {
            targetField = path[0];
        }
    }

    public static void OpenDirectory(string directoryPath)
    {
        // A missing directory is ignored: nothing is launched and no error is reported.
        if (!Directory.Exists(directoryPath)) return;
        System.Diagnostics.Process.Start("open", QuoteArgument(directoryPath));
    }

    public static void OpenFileWithDefaultApp(string filePath)
    {
        if (!File.Exists(filePath)) return;
        System.Diagnostics.Process.Start("open", QuoteArgument(filePath));
    }

    private static string QuoteArgument(string value)
    {
        // Wraps the value in double quotes and backslash-escapes any inner quotes so a path with
        // spaces stays one argument, e.g. C:\My Game becomes "C:\My Game".
        return "\"" + value.Replace("\"", "\\\"") + "\"";
    }

    public static VisualElement MakeLogEntryElement(LogEntry entry, PatcherLocalizedStrings localizedStrings)
    {
        // The name's FormatString is the localization key. When no translation comes back, the
        // LogString's own string conversion is used instead of Format.
        string localizedName = localizedStrings.GetLocalizedString(entry.Name.FormatString);
        string formatName = !string.IsNullOrEmpty(localizedName) ? entry.Name.Format(localizedName) : (string)entry.Name;
        // The foldout opens in the entry's stored expansion state, so rebuilding the list keeps
        // whatever the user had open.
        Foldout entryContainer = new Foldout() { text = formatName, value = entry.Expanded };
        entryContainer.AddToClassList("log-entry");

        // Null and empty message lists both get the empty-foldout class, so styles can mark
        // foldouts that have nothing inside.
        if (entry.Messages == null || entry.Messages.Count < 1)
            entryContainer.AddToClassList("empty-foldout");

        // Q<Label>() takes the first Label in the foldout, which is the header text, and makes it
        // selectable so the name can be copied.
        entryContainer.Q<Label>().selection.isSelectable = true;
        if (entry.Messages != null)
        {
            for (int index = 0; index < entry.Messages.Count; index++)
            {
                var message = entry.Messages[index];
                string localizedMessage = localizedStrings.GetLocalizedString(message.FormatString);
                string formattedMessage = !string.IsNullOrEmpty(localizedMessage) ? message.Format(localizedMessage) : (string)message;
                // Each message goes into a read-only TextField rather than a Label, so its text
                // can be selected and copied.
                TextField content = new TextField() { value = formattedMessage, isReadOnly = true };
                content.AddToClassList("log-text-field");
                entryContainer.Add(content);
            }
        }

        // The closure captures this LogEntry object, so the toggle state lands in the caller's
        // list, where CollapseAllEntries and later rebuilds see it.
        entryContainer.RegisterValueChangedCallback(evt =>
        {
            entry.Expanded = evt.newValue;
        });

        return entryContainer;
    }

    public static void LogEntries(List<LogEntry> entries, ScrollView scrollView, PatcherLocalizedStrings localizedStrings)
    {
        if (entries == null || scrollView == null) return;

        // The view is cleared before rebuilding, so repeated calls with the same list replace the
        // shown entries instead of duplicating them. A null list or view leaves the current
        // content untouched.
        scrollView.Clear();
        for (int index = 0; index < entries.Count; index++)
        {
            scrollView.Add(MakeLogEntryElement(entries[index], localizedStrings));
        }
    }

    public static StyleColor GetColorForStatus(PatchStatus patchStatus)
    {
        switch (patchStatus)
        {
            case PatchStatus.SUCCESS: return new StyleColor(Color.green);
            case PatchStatus.FAIL: return new StyleColor(Color.red);
            // NONE, SKIPPED and any unlisted status all fall through to white.
            case PatchStatus.NONE:
            case PatchStatus.SKIPPED:
            default: return new StyleColor(Color.white);
        }
    }

    /// <summary>
    /// Only the Windows standalone player counts here; the Windows editor returns false, unlike
    /// GetScrollSpeed, which treats both alike.
    /// </summary>
    public static bool IsWindows() => Application.platform == RuntimePlatform.WindowsPlayer;

    public static bool FileOrDirectoryExists(string path)
    {
        return File.Exists(path) || Directory.Exists(path);
    }

    public static void PopulatePatchInputData(APTDataSource patchBindingData, PatchInput outPatchInput)
    {
        outPatchInput.Path = patchBindingData.applicationPath;
        outPatchInput.VersionCode = patchBindingData.versionCode;
        // VersionName is always reset to empty. Only the path, the version code and the signing
        // fields come from the data source.
        outPatchInput.VersionName = string.Empty;

        var signingInfo = outPatchInput.SigningInfo;
        signingInfo.keyStore = patchBindingData.keystore;
        signingInfo.keyStorePassword = patchBindingData.keystorePassword;
        signingInfo.keyAlias = patchBindingData.keyAlias;
        signingInfo.keyAliasPassword = patchBindingData.keyAliasPassword;
    }

    // Converts the AAPLogger entries to our LogEntry entries
    public static void ExtractAAPLogs(List<LogEntry> outEntries, PatcherLocalizedStrings localizedStrings, bool flush = false)
    {
        // flush is passed straight to AAPLogger.GetEntries. The logger is cleared at the end
        // either way.
        IReadOnlyList<AAPLogger.Entry> entries = AAPLogger.GetEntries(flush);
        foreach (AAPLogger.Entry entry in entries)
        {
            // New LogEntry objects are appended without touching what outEntries already holds,
            // and each gets its own copy of the message list.
            outEntries.Add(new LogEntry()
            {
                Expanded = entry.Expanded,
                Name = entry.Name,
                Messages = new List<LogString>(entry.Messages)
            });

            var localizedEntryString = localizedStrings.GetLocalizedString(entry.Name.FormatString);
            // Console output uses the localized format when one exists, otherwise the raw
            // FormatString, and strips colour markup through FormatWithoutColor.
            Debug.Log(entry.Name.FormatWithoutColor(!string.IsNullOrEmpty(localizedEntryString) ? localizedEntryString : entry.Name.FormatString));

            foreach (LogString logString in entry.Messages)
            {
                var localizedLogString = localizedStrings.GetLocalizedString(logString.FormatString);
                Debug.Log(logString.FormatWithoutColor(!string.IsNullOrEmpty(localizedLogString) ? localizedLogString : logString.FormatString));
            }
        }

        // The logger is cleared only after every entry read has been copied and echoed to the
        // console.
        AAPLogger.Clear();
    }

    public static void CollapseAllEntries(List<LogEntry> outEntries)
    {
        foreach(LogEntry entry in outEntries)
        {
            entry.Expanded = false;
        }
    }

    public static List<string> GetLanguageOptions(PatcherLocalizedStrings localizedStringRef)
    {
        List<string> languageOptionList = new List<string>();
        // Default is left out. A caller mapping a chosen list index back to a Language value must
        // allow for that skipped member.
        var values = System.Enum.GetValues(typeof(Language));
        foreach (var value in values)
        {
            if ((Language)value == Language.Default) continue;
            // The enum member's name is the localization key, so each option shows its translated
            // display name.
            string option = localizedStringRef.GetLocalizedString(value.ToString());
            languageOptionList.Add(option);
        }
        return languageOptionList;
    }

    public static float GetScrollSpeed()
    {
        switch(Application.platform)
        {
            case RuntimePlatform.OSXEditor:
            case RuntimePlatform.OSXPlayer: return k_ScrollSpeedMac;
            case RuntimePlatform.WindowsEditor:
            case RuntimePlatform.WindowsPlayer: return k_ScrollSpeedWindows;
            default: return k_ScrollSpeedDefault;
        }

    }

    public static IEnumerator ScrollToBottom(ScrollView scrollView)
    {
        // Returns without waiting a frame when there is no view or no vertical scroller.
        if (scrollView == null || scrollView.verticalScroller == null) yield break;

        // Must wait one frame to get a proper refresh on the scroller high value
        yield return null;
        var scroller = scrollView.verticalScroller;
        // Any highValue of zero or less sets the scroller to 0 rather than to a negative offset.
        scroller.value = scroller.highValue > 0 ? scroller.highValue : 0;
    }

    public static void AddRequiredFieldDecoration(string className, params VisualElement[] elements)
    {
        foreach(VisualElement element in elements)
        {
            // The check keeps the class listed once per element, even when validation calls this
            // repeatedly.
            if(!element.ClassListContains(className))
            {
                element.AddToClassList(className);
            }
        }
    }

    public static void RemoveRequiredFieldDecoration(string className, params VisualElement[] elements)
    {
        foreach (VisualElement element in elements)
        {
            if (element.ClassListContains(className))
            {
                element.RemoveFromClassList(className);
            }
        }
    }

    /// <summary>
    /// Forwards each value of the wrapped enumerator unchanged. If MoveNext throws, the exception
    /// is logged as an AAPLogger entry and iteration ends as if it had completed normally, so
    /// callers must check their own result state to tell a failure from a finish.
    /// </summary>
    public static IEnumerator TryCatchEnumerator(IEnumerator enumerator)
    {
        object current = null;
        while (true)
        {
            // C# forbids yield return inside a try block that has a catch, so MoveNext and Current
            // are read inside the try and the value is yielded after it.
            try
            {
                if (!enumerator.MoveNext())
                {
                    break;
                }

                current = enumerator.Current;
            }
            catch (System.Exception exception)
            {
                AAPLogger.CreateExceptionEntry(exception);
                yield break;
            }

            yield return current;
        }
    }

}
