using System;
using System.Collections.Generic;

/// <summary>
/// One foldout of a screen's log: its title and messages, as copied from AAPLogger's entries.
/// </summary>
[Serializable]
public class LogEntry
{
    public bool Expanded;
    public LogString Name;
    public List<LogString> Messages;
}
