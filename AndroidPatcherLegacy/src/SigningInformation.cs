using System;
using System.IO;

[Serializable]
public class SigningInformation : ICloneable
{
    /// <summary>
    /// Keystore location to store key.
    /// </summary>
    public string keyStore;
    /// <summary>
    /// Password for the key store.
    /// </summary>
    public string keyStorePassword;
    /// <summary>
    /// Key alias display name.
    /// </summary>
    public string keyAlias;
    /// <summary>
    /// Password for the key alias.
    /// </summary>
    public string keyAliasPassword;

    /// <summary>
    /// Builds the standard debug signing data. The user's own debug key store is used if it exists,
    /// so the patched output matches builds signed on this machine; otherwise the bundled one is
    /// used.
    /// </summary>
    public static SigningInformation GetDebugSignInformation(AAPContext context)
    {
        string androidUserProfileDebugKeyStorePath = AAPContext.AndroidUserProfileDebugKeyStorePath;
        string keyStore = string.IsNullOrEmpty(androidUserProfileDebugKeyStorePath) || !File.Exists(androidUserProfileDebugKeyStorePath)
            ? context.AndroidDebugKeyStorePath
            : androidUserProfileDebugKeyStorePath;
        const string androidDebugKey = "android";
        return new SigningInformation
        {
            keyStore = keyStore,
            keyStorePassword = androidDebugKey,
            keyAlias = "androiddebugkey",
            keyAliasPassword = androidDebugKey
        };
    }

    public object Clone()
    {
        // A shallow copy is enough because every field is a string.
        return MemberwiseClone();
    }
}
