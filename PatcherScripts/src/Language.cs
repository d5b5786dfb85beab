/// <summary>
/// The language dropdown's index is cast to this, and Default is not offered, so Chinese is 0.
/// </summary>
public enum Language
{
    Chinese,
    English,
    Japanese,
    Korean,
    Default,
}
