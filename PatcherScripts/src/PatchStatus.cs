/// <summary>
/// Outcome shown on a screen. PatchHelpers.GetColorForStatus and PatcherLocalizedStrings know only
/// NONE, SUCCESS, FAIL, INPROGRESS and SKIPPED, so each other name has the value of the one it
/// means.
/// </summary>
public enum PatchStatus
{
    NONE,
    INPROGRESS,
    SUCCESS,
    FAIL,
    SKIPPED,
    FAILURE = FAIL,
    ERROR = FAIL,
    NONCOMPATIBLE = FAIL,
    WARNING = SKIPPED,
    NOT_FOUND = SKIPPED,
}
