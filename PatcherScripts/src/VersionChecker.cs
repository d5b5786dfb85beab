/*
 * Fetches a remote version file once per run and compares its first line with Application.version
 * to decide whether a newer patcher exists. All state is static: CheckForNewerVersion fills in the
 * parsed versions, the failure flag, the error text and a download URL taken from the second line.
 * TryGetNewerVersion and LogNewerVersionIfAvailable only read that state, so they report nothing
 * useful until the coroutine has finished.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.Networking;


internal static class VersionChecker
{
    /// <summary>
    /// Set before the request starts, so every later call returns at once, even after a failed
    /// request; there is no retry within the same run.
    /// </summary>
    private static bool requestedFromServer = false;
    private static bool webRequestFailed = false;
    private static string webRequestError = string.Empty;
    private static System.Version availableVersion = null;
    private static System.Version currentVersion = null;

    public const string kUnityVersionUrl = "https://security-patches.vendor.example/patch-feed/version.txt";
    private static string m_PatcherDownloadUrl;

    public static void LogNewerVersionIfAvailable()
    {
        if(TryGetNewerVersion(out var newerVersion))
        {
            AAPLogger.CreateWarningEntry("A newer version of the Unity Application Patcher is available: {0}", newerVersion);
            return;
        }

        // Reached only when no newer version was found. The failure warning includes the URL and
        // the stored error text.
        if(webRequestFailed)
        {
            AAPLogger.CreateWarningEntry("WebRequest failed for {0}. Please check your internet connection and try again. Error: {1}.", kUnityVersionUrl, webRequestError);
        }
    }

    /// <summary> Coroutine that handles webrequest and logging any webrequest failures or available newer versions. </summary>
    public static IEnumerator CheckForNewerVersionAndLog()
    {
        yield return CheckForNewerVersion();
        LogNewerVersionIfAvailable();
    }

    /// <summary> Coroutine that requests the latest version information from the server. </summary>
    public static IEnumerator CheckForNewerVersion()
    {
        if (requestedFromServer) yield break;
        requestedFromServer = true;


        using (UnityWebRequest webRequest = UnityWebRequest.Get(kUnityVersionUrl))
        {
            // Request and wait for the desired page
            UnityWebRequestAsyncOperation op = webRequest.SendWebRequest();
            while (!op.isDone)
            {
                yield return null;
            }

            if (webRequest.result != UnityWebRequest.Result.Success)
            {
                webRequestFailed = true;
                webRequestError = webRequest.error;
                yield break;
            }

            // Split always yields at least one element, so the first-line parse runs even on an
            // empty body; there it fails and sets the error.
            string[] fileLines = webRequest.downloadHandler.text.Split('\n');
            if (fileLines.Length >= 1)
            {
                // A parse failure of either version sets webRequestFailed even though the download
                // itself succeeded, which makes TryGetNewerVersion return false.
                if (!System.Version.TryParse(Application.version, out currentVersion))
                {
                    webRequestFailed = true;
                    webRequestError = "Failed to parse version number to compare to server response.";
                }

                if (!System.Version.TryParse(fileLines[0], out availableVersion))
                {
                    webRequestFailed = true;
                    webRequestError = "Failed to parse version number from server response.";
                }
            }

            if (fileLines.Length >= 2)
            {
                // The second line is stored as-is as the download URL. With a one-line response
                // the field keeps its earlier value, null at startup.
                m_PatcherDownloadUrl = fileLines[1];
            }

        }
    }

    // Compares the version of AAP to the latest version on the server.
    // Returns if there is a newer version of AAP, and passes back the newest version.
    public static bool TryGetNewerVersion(out string newestVersion)
    {
        if (webRequestFailed || availableVersion == null || currentVersion == null)
        {
            newestVersion = null;
            return false;
        }

        // System.Version compares numerically part by part, e.g. 1.4.0 < 1.10.0 because minor 4 <
        // 10.
        if (currentVersion < availableVersion)
        {
            newestVersion = availableVersion.ToString();
            return true;
        }

        newestVersion = null;
        return false;
    }

    public static string GetPatcherDownloadURL()
    {
        return m_PatcherDownloadUrl;
    }
}
