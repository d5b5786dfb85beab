/*
 * Collects log output for a patching run as a list of named entries, each holding messages, behind
 * one process-wide instance. Every public static method takes the lock on that instance and
 * forwards to a private worker, so calls from several threads are serialized. New messages go to
 * the active entry. The active entry joins the finished list only when another entry starts or
 * GetEntries is called with flush set. Readers get a copy of the finished list.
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

    private static readonly AAPLogger Instance = new AAPLogger();

    private readonly List<Entry> m_Entries = new List<Entry>();

    private Entry m_ActiveEntry;

    public static void Clear()
    {
        lock (Instance)
        {
            Instance._Clear();
        }
    }

    public static void CreateNewEntry(LogString name, bool expanded = true)
    {
        lock (Instance)
        {
            Instance._CreateNewEntry(name, expanded);
        }
    }

    public static void LogAsync(LogString message)
    {
        lock (Instance)
        {
            Instance._LogAsync(message);
        }
    }

    public static IReadOnlyList<Entry> GetEntries(bool flush)
    {
        lock (Instance)
        {
            return Instance._GetEntries(flush);
        }
    }

    public static void LogAsync(string formatMessage, params string[] formatArguments)
    {
        LogAsync(new LogString(formatMessage, formatArguments.Length == 0 ? null : formatArguments.ToList()));
    }

    /// <summary>
    /// Logging utility methods
    /// </summary>
    public static void CreateDefaultEntry(string formatMessage, params string[] formatArguments)
    {
        CreateNewEntry(new LogString(formatMessage, formatArguments.Length == 0 ? null : formatArguments.ToList()));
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
    
    
    /// <summary>
    /// Drops only finished entries; an entry still active survives and is flushed later.
    /// </summary>
    private void _Clear()
    {
        m_Entries.Clear();
    }

    private void _Flush(bool preserveLastExpanded = false)
    {
        if (m_ActiveEntry != null)
        {
            if (!preserveLastExpanded)
            {
                m_ActiveEntry.Expanded = false;
            }

            m_Entries.Add(m_ActiveEntry);
            m_ActiveEntry = null;
        }
    }

    private void _CreateNewEntry(LogString name, bool expanded = true)
    {
        // Inverting the flag means starting an expanded entry collapses the previous one, while
        // starting a collapsed entry leaves the previous entry's Expanded as it was; e.g. Patch's
        // closing collapsed result entry keeps the last step entry open.
        _Flush(!expanded);

        m_ActiveEntry = new Entry
        {
            Name = name,
            Expanded = expanded
        };
    }

    private void _LogAsync(LogString message)
    {
        if (m_ActiveEntry == null)
        {
            // Starts an unnamed entry through the public method, which re-enters the lock this
            // thread already holds; Monitor locks are reentrant, so this does not block.
            CreateNewEntry("");
        }

        var items = m_ActiveEntry.Messages;
        lock (items)
        {
            items.Add(message);
        }
    }

    private IReadOnlyList<Entry> _GetEntries(bool flush)
    {
        if (flush)
        {
            _Flush(true);
        }

        // Returns a new list, so entries added later do not appear in what the caller holds;
        // without flush the active entry is left out.
        return m_Entries.ToList();
    }
}
