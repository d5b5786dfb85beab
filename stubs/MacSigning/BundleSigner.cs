// Stand-in for the macOS code signer (BundleSigner, SignFlags): a code signer is served by no
// registry here and would outgrow its one caller, MacPatcher. It checks that the folder is a
// bundle (Contents/Info.plist and its executable) and answers that code signing is not available.
using System;
using System.IO;

namespace UnityApplicationPatcher.MacOS
{
    [Flags]
    public enum SignFlags
    {
        None = 0,
        SkipMachORediscovery = 1,
        UseUnityTeamIdentity = 2,
    }

    public class BundleSigner
    {
        readonly string m_BundlePath;

        public BundleSigner(string bundlePath)
        {
            m_BundlePath = bundlePath;
        }

        public SigningError Sign(SignFlags flags)
        {
            if (!Directory.Exists(Path.Combine(m_BundlePath, "Contents")))
                return new SigningError(SigningErrorType.SigningFailed, LogString.k_0_IsAnInvalidMacOSBundleBecauseItDoesntContainAContentsDirectory, m_BundlePath);
            var executable = MachOHelper.GetBundleExecutablePath(m_BundlePath);
            if (executable == null || !File.Exists(executable))
                return new SigningError(SigningErrorType.SigningFailed, LogString.kCouldNotFindExecutableAt_0_InsideABundle, executable ?? Path.Combine(m_BundlePath, "Contents", "MacOS"));
            return new SigningError(SigningErrorType.SigningFailed, LogString.kSigningFailedWithMessage_0, "code signing is not available on this machine");
        }
    }
}
