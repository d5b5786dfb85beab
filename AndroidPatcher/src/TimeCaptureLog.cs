/*
 * Logs the seconds elapsed from construction until Dispose as a message in the active log entry.
 */
using System;

class TimeCaptureLog : IDisposable
{
    readonly DateTime m_Start = DateTime.Now;

    public void Dispose()
    {
        AAPLogger.LogAsync("Command finished in {0} seconds.", (DateTime.Now - m_Start).TotalSeconds.ToString());
    }
}
