using System.IO;
using System.Linq;
using System.Security.Cryptography;
using NiceIO;
using UnityApplicationPatcher.MacOS;
using Xunit;
using static MachOFiles;

public class MachOHashTests
{
    static string Hash(byte[] bytes)
    {
        var path = Write(Path.Combine(AndroidApps.NewDirectory(), "UnityPlayer.dylib"), bytes);
        var error = MachOHasher.HashUnityPlayerDylib(path, out var hash);
        Assert.True(error == SigningError.Ok, error.FormatMessage);
        return hash;
    }

    static SigningErrorType Error(byte[] bytes)
    {
        var path = Write(Path.Combine(AndroidApps.NewDirectory(), "UnityPlayer.dylib"), bytes);
        return MachOHasher.HashUnityPlayerDylib(path, out _).Error;
    }

    [Fact]
    public void HashLeavesTheSignatureOut()
    {
        var thin = Hash(Thin());
        // Each hash is 40 characters long.
        Assert.Equal(40, thin.Length);
        // Adding a signature leaves the hash unchanged, while changing one code byte changes it.
        Assert.Equal(thin, Hash(Thin(signature: Signature(false))));
        Assert.NotEqual(thin, Hash(Thin(code: "player codf")));

        var fat = Hash(Fat((X86_64, Thin(X86_64)), (Arm64, Thin(Arm64))));
        // Swapping the slice order and signing one slice leaves the fat hash unchanged.
        Assert.Equal(fat, Hash(Fat((Arm64, Thin(Arm64, signature: Signature(true))), (X86_64, Thin(X86_64)))));
        Assert.NotEqual(thin, fat);
    }

    [Fact]
    public void HashRefusesWhatItCannotHash()
    {
        // The first is too short to hold a magic, the text has no known magic, and 0xfeedface is a
        // 32-bit Mach-O.
        Assert.Equal(SigningErrorType.InvalidMachO, Error(new byte[] { 1, 2 }));
        Assert.Equal(SigningErrorType.UnsupportedArchitecture, Error(System.Text.Encoding.ASCII.GetBytes("not a Mach-O file, just some text")));
        Assert.Equal(SigningErrorType.UnsupportedArchitecture, Error(Thin(magic: 0xfeedface)));
        Assert.Equal(SigningErrorType.SignatureSectionIsNotLast, Error(Thin(signature: Signature(false), signatureNotLast: true)));
        // Three slices are refused, and so are two slices for the same CPU.
        Assert.Equal(SigningErrorType.UnsupportedFat, Error(Fat((X86_64, Thin(X86_64)), (Arm64, Thin(Arm64)), (Arm64, Thin(Arm64)))));
        Assert.Equal(SigningErrorType.UnsupportedFatCPUType, Error(Fat((Arm64, Thin(Arm64)), (Arm64, Thin(Arm64)))));
    }

    [Fact]
    public void HashFileAnswersFromItsCacheUntilTheFileChanges()
    {
        var dir = AndroidApps.NewDirectory();
        var file = new NPath(Path.Combine(dir, "data.bin"));
        File.WriteAllText(file.ToString(), "first");
        Assert.Equal(SHA1.HashData("first"u8.ToArray()), HashUtils.HashFile(file, HashType.SHA1));
        Assert.Equal(SHA256.HashData("first"u8.ToArray()), HashUtils.HashFile(file, HashType.SHA256));

        var writeTime = File.GetLastWriteTimeUtc(file.ToString());
        File.WriteAllText(file.ToString(), "other");
        // The content changes but the write time does not, so the cached "first" digest is
        // returned.
        File.SetLastWriteTimeUtc(file.ToString(), writeTime);
        Assert.Equal(SHA1.HashData("first"u8.ToArray()), HashUtils.HashFile(file, HashType.SHA1));

        var cache = new NPath(Path.Combine(dir, "cache.json"));
        // Saved while the cache still holds both "first" digests.
        HashUtils.WriteCache(cache);
        File.SetLastWriteTimeUtc(file.ToString(), writeTime.AddSeconds(1));
        // A new write time forces the file to be hashed again.
        Assert.Equal(SHA1.HashData("other"u8.ToArray()), HashUtils.HashFile(file, HashType.SHA1));

        // Loading restores the saved entries, so the old write time brings back the saved digest
        // even though the content changed.
        HashUtils.LoadCache(cache);
        File.SetLastWriteTimeUtc(file.ToString(), writeTime);
        Assert.Equal(SHA256.HashData("first"u8.ToArray()), HashUtils.HashFile(file, HashType.SHA256));
    }
}
