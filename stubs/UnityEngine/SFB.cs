// Stand-in for the SFB native file dialog: asks on the console for a path and returns it; an empty
// line (or no input) means cancel.
using System;

namespace SFB
{
    public struct ExtensionFilter
    {
        public string Name;
        public string[] Extensions;

        public ExtensionFilter(string filterName, params string[] filterExtensions)
        {
            Name = filterName;
            Extensions = filterExtensions;
        }
    }

    public static class StandaloneFileBrowser
    {
        public static string[] OpenFilePanel(string title, string directory, ExtensionFilter[] extensions, bool multiselect)
        {
            var kinds = string.Join(", ", Array.ConvertAll(extensions, e => string.Join(",", e.Extensions)));
            Console.WriteLine($"{title} ({kinds}), path or empty line to cancel:");
            var line = Console.ReadLine()?.Trim();
            return string.IsNullOrEmpty(line) ? Array.Empty<string>() : new[] { line };
        }
    }
}
