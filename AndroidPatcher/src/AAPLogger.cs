/*
 * Collects patch log output as a list of titled entries, each holding messages, through a single
 * process-wide instance whose static methods lock on it. One entry is active at a time: messages
 * go to it, and starting a new entry moves the active one into the finished list. GetEntries
 * returns a copy of that list and can move the active entry in first.
 */
using System;
using System.Collections.Generic;
using System.Linq;

public class AAPLogger
{
    public class Entry
    {
        public bool Expanded;
        public LogString Name;
        public readonly List<LogString> Messages = new List<LogString>();
    }

    /// <summary>
    /// Finished entries in creation order; the active entry joins this list only when flushed.
    /// </summary>
    readonly List<Entry> m_Entries = new List<Entry>();
    Entry m_ActiveEntry;

    void _Clear()
    {
        m_Entries.Clear();
    }

    void _Flush(bool preserveLastExpanded = false)
    {
        if (m_ActiveEntry != null)
        {
            if (!preserveLastExpanded)
                m_ActiveEntry.Expanded = false;
            m_Entries.Add(m_ActiveEntry);
            m_ActiveEntry = null;
        }
    }

    void _CreateNewEntry(LogString name, bool expanded = true)
    {
        // Starting an expanded entry collapses the previous one; starting a collapsed entry leaves
        // the previous entry's Expanded flag as it was.
        _Flush(!expanded);
        m_ActiveEntry = new Entry {Name = name, Expanded = expanded};
    }

    void _LogAsync(LogString message)
    {
        if (m_ActiveEntry == null)
            CreateNewEntry("", true);
        lock (m_ActiveEntry.Messages)
            m_ActiveEntry.Messages.Add(message);
    }

    IReadOnlyList<Entry> _GetEntries(bool flush)
    {
        if (flush)
            _Flush(true);
        // A new list is returned so callers can iterate without holding the lock, though the Entry
        // objects and their message lists are shared.
        return m_Entries.ToList();
    }

    static readonly AAPLogger Instance = new AAPLogger();

    public static void Clear()
    {
        lock (Instance)
            Instance._Clear();
    }

    public static void CreateNewEntry(LogString name, bool expanded = true)
    {
        lock (Instance)
            Instance._CreateNewEntry(name, expanded);
    }

    public static void LogAsync(LogString message)
    {
        lock (Instance)
            Instance._LogAsync(message);
    }

    public static IReadOnlyList<Entry> GetEntries(bool flush)
    {
        lock (Instance)
            return Instance._GetEntries(flush);
    }

    public static void LogAsync(string formatMessage, params string[] formatArguments)
    {
        // An empty argument array becomes a null argument list.
        LogAsync(new LogString(formatMessage, formatArguments.Length == 0 ? null : formatArguments.ToList(), null));
    }

    public static void CreateDefaultEntry(string formatMessage, params string[] formatArguments)
    {
        CreateNewEntry(new LogString(formatMessage, formatArguments.Length == 0 ? null : formatArguments.ToList(), null));
    }

    public static void CreateWarningEntry(string formatMessage, params string[] formatArguments)
    {
        CreateNewEntry(new LogString(formatMessage, formatArguments.Length == 0 ? null : formatArguments.ToList(), LogString.kHexColorWarning));
    }

    public static void CreateErrorEntry(string formatMessage, params string[] formatArguments)
    {
        CreateNewEntry(new LogString(formatMessage, formatArguments.Length == 0 ? null : formatArguments.ToList(), LogString.kHexColorError));
    }

    public static void CreateExceptionEntry(Exception e)
    {
        CreateErrorEntry("Exception caught during the patching process.");
        LogAsync(e.ToString());
        LogAsync("More information on exceptions can be found in the documentation.");
        LogAsync("Patching failed with a caught exception, see log for more information.");
    }
}
