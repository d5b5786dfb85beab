/*
 * Holds key store signing settings, with a factory for the standard Android debug key and a
 * shallow Clone.
 */
using System;
using System.IO;

[Serializable]
public class SigningInformation : ICloneable
{
    public string keyStore;
    public string keyStorePassword;
    public string keyStorePasswordFile;
    public string keyAlias;
    public string keyAliasPassword;
    public string keyAliasPasswordFile;

    public static SigningInformation GetDebugSignInformation(AAPContext context)
    {
        // The per-user debug key store is preferred when it exists; otherwise the context's
        // bundled key store is used, without checking that it exists.
        string keyStore = AAPContext.AndroidUserProfileDebugKeyStorePath;
        if (string.IsNullOrEmpty(keyStore) || !File.Exists(keyStore))
            keyStore = context.AndroidDebugKeyStorePath;
        return new SigningInformation
        {
            keyStore = keyStore,
            keyStorePassword = "android",
            keyAlias = "androiddebugkey",
            keyAliasPassword = "android",
        };
    }

    public object Clone() => MemberwiseClone();
}
