using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace WindowsImageTools
{
    public enum WindowsImageErrorType
    {
        Ok,
        InvalidExecutable,
        UnsupportedArchitecture,
        MissingCodeSection,
        MissingDataSection,
        MismatchingCodeSectionSize,
    }

    /// <summary>
    /// The outcome of reading or patching a Windows image; Message is a LogString constant that
    /// FormatArguments fill.
    /// </summary>
    public readonly struct WindowsImageError
    {
        public WindowsImageErrorType Error { get; }
        public string Message { get; }
        public string[] FormatArguments { get; }

        WindowsImageError(WindowsImageErrorType error, string message, string path)
        {
            Error = error;
            Message = message;
            FormatArguments = new[] { path };
        }

        /// <summary>
        /// default gives Error Ok, the first enum member, with a null Message and null
        /// FormatArguments.
        /// </summary>
        public static readonly WindowsImageError Ok = default;

        /// <summary>
        /// Equality looks only at Error. Errors for different paths compare equal, and any value
        /// whose Error is Ok equals Ok.
        /// </summary>
        public static bool operator ==(WindowsImageError a, WindowsImageError b) => a.Error == b.Error;
        public static bool operator !=(WindowsImageError a, WindowsImageError b) => a.Error != b.Error;
        public override bool Equals(object obj) => obj is WindowsImageError other && other == this;
        public override int GetHashCode() => (int)Error;

        public static WindowsImageError InvalidExecutable(string path) =>
            new WindowsImageError(WindowsImageErrorType.InvalidExecutable, LogString.k_0_IsNotAValidWindowsExecutable, path);
        public static WindowsImageError UnsupportedArchitecture(string path) =>
            new WindowsImageError(WindowsImageErrorType.UnsupportedArchitecture, LogString.kFailedToProcess_0_BecauseItContainsUnsupportedArchitecture, path);
        public static WindowsImageError MissingCodeSection(string path) =>
            new WindowsImageError(WindowsImageErrorType.MissingCodeSection, LogString.kFailedToProcess_0_ExecutableBecauseTheCodeSectionIsMissing, path);
        public static WindowsImageError MissingDataSection(string path) =>
            new WindowsImageError(WindowsImageErrorType.MissingDataSection, LogString.kFailedToProcess_0_ExecutableBecauseTheDataSectionIsMissing, path);
        public static WindowsImageError MismatchingCodeSectionSize(string path) =>
            new WindowsImageError(WindowsImageErrorType.MismatchingCodeSectionSize, LogString.kFailedToPatch_0_ExecutableBecauseOfTheMismatchingCodeSectionSize, path);
    }

    /// <summary>
    /// Hashes UnityPlayer images the way the patch lists name them, and rebuilds a served patched
    /// executable against the user's own.
    /// </summary>
    public static class WindowsImageHelper
    {
        const ushort k_MachineI386 = 0x14c;
        const ushort k_MachineAmd64 = 0x8664;
        const ushort k_MachineArm64 = 0xaa64;
        const int k_CertificateTableIndex = 4;

        struct Section
        {
            public int Offset;
            public int Size;
        }

        /// <summary>
        /// The parts of a PE file the hashes need: where the checksum and the certificate table
        /// entry lie, the certificate data, and the code (.text) and data (.rdata) sections.
        /// </summary>
        class Image
        {
            public int ChecksumOffset;
            public int CertificateEntryOffset;
            public Section Certificate;
            public Section? Code;
            public Section? Data;
        }

        static WindowsImageError Read(byte[] bytes, string path, out Image image)
        {
            image = null;
            // 0x40 bytes are needed because the four-byte field at 0x3c ends at 0x40.
            if (bytes.Length < 0x40 || bytes[0] != 'M' || bytes[1] != 'Z')
                return WindowsImageError.InvalidExecutable(path);
            int peOffset = BitConverter.ToInt32(bytes, 0x3c);
            // The PE header offset comes from the file itself. It is bounded so the header reads
            // below, which reach peOffset + 22, stay inside the array.
            if (peOffset < 0 || peOffset > bytes.Length - 24 || BitConverter.ToUInt32(bytes, peOffset) != 0x00004550)
                return WindowsImageError.InvalidExecutable(path);

            ushort machine = BitConverter.ToUInt16(bytes, peOffset + 4);
            if (machine != k_MachineI386 && machine != k_MachineAmd64 && machine != k_MachineArm64)
                return WindowsImageError.UnsupportedArchitecture(path);

            int sectionCount = BitConverter.ToUInt16(bytes, peOffset + 6);
            int optionalHeaderSize = BitConverter.ToUInt16(bytes, peOffset + 20);
            int optionalHeader = peOffset + 24;
            int sectionTable = optionalHeader + optionalHeaderSize;
            // Section headers are read as 40-byte entries, and the whole table must fit before the
            // loop reads them. An optionalHeaderSize below 2 leaves no room for the magic.
            if (optionalHeaderSize < 2 || sectionTable + sectionCount * 40 > bytes.Length)
                return WindowsImageError.InvalidExecutable(path);

            // PE32 (0x10b) and PE32+ (0x20b) differ in where the data directories start.
            ushort magic = BitConverter.ToUInt16(bytes, optionalHeader);
            int directories = optionalHeader + (magic == 0x20b ? 112 : 96);
            // The directory count field sits just before the first directory entry.
            int directoryCountOffset = directories - 4;
            if ((magic != 0x10b && magic != 0x20b) || directories > sectionTable)
                return WindowsImageError.InvalidExecutable(path);

            image = new Image { ChecksumOffset = optionalHeader + 64, CertificateEntryOffset = -1 };
            // The certificate entry is used only when the count covers index 4 and its 8 bytes end
            // before the section table. Otherwise CertificateEntryOffset stays -1.
            if (BitConverter.ToUInt32(bytes, directoryCountOffset) > k_CertificateTableIndex && directories + (k_CertificateTableIndex + 1) * 8 <= sectionTable)
            {
                image.CertificateEntryOffset = directories + k_CertificateTableIndex * 8;
                // The certificate table's address is a file offset, not a virtual address.
                var certificate = new Section { Offset = BitConverter.ToInt32(bytes, image.CertificateEntryOffset), Size = BitConverter.ToInt32(bytes, image.CertificateEntryOffset + 4) };
                // An empty certificate, or one running past the end of the file, is ignored.
                // Certificate then keeps its zero size, so hashing skips nothing for it.
                if (certificate.Size > 0 && certificate.Offset > 0 && (long)certificate.Offset + certificate.Size <= bytes.Length)
                    image.Certificate = certificate;
            }

            for (int i = 0; i < sectionCount; i++)
            {
                int header = sectionTable + i * 40;
                string name = Encoding.ASCII.GetString(bytes, header, 8).TrimEnd('\0');
                var section = new Section { Size = BitConverter.ToInt32(bytes, header + 16), Offset = BitConverter.ToInt32(bytes, header + 20) };
                // Any out-of-range section fails the read, not just .text or .rdata.
                if (section.Offset < 0 || section.Size < 0 || (long)section.Offset + section.Size > bytes.Length)
                    return WindowsImageError.InvalidExecutable(path);
                // The first section of each name wins; later duplicates are ignored.
                if (name == ".text")
                    image.Code ??= section;
                else if (name == ".rdata")
                    image.Data ??= section;
            }
            return WindowsImageError.Ok;
        }

        static WindowsImageError ReadExecutable(byte[] bytes, string path, out Image image)
        {
            var error = Read(bytes, path, out image);
            if (error != WindowsImageError.Ok)
                return error;
            if (image.Code == null)
                return WindowsImageError.MissingCodeSection(path);
            if (image.Data == null)
                return WindowsImageError.MissingDataSection(path);
            return WindowsImageError.Ok;
        }

        /// <summary>
        /// Lowercase hex, 40 characters for SHA-1.
        /// </summary>
        static string HashString(byte[] hash) => Convert.ToHexString(hash).ToLowerInvariant();

        /// <summary>
        /// SHA-1 of the file with its signature left out (the checksum field, the certificate
        /// table entry and the certificate data), so signing it again does not change it.
        /// </summary>
        public static WindowsImageError HashUnityPlayerDll(string path, out string sha1)
        {
            sha1 = null;
            var bytes = File.ReadAllBytes(path);
            var error = Read(bytes, path, out var image);
            if (error != WindowsImageError.Ok)
                return error;

            var skipped = new[]
            {
                new Section { Offset = image.ChecksumOffset, Size = 4 },
                new Section { Offset = image.CertificateEntryOffset, Size = image.CertificateEntryOffset < 0 ? 0 : 8 },
                image.Certificate,
            };
            // Sorting lets the loop walk the file once, front to back; zero-size entries are
            // skipped. Example: checksum at 0x98, entry at 0x128, and 0x2000 certificate bytes at
            // 0x5000 in a 0x7000-byte file. The hashed ranges are [0, 0x98), [0x9C, 0x128) and
            // [0x130, 0x5000), then an empty tail.
            Array.Sort(skipped, (a, b) => a.Offset.CompareTo(b.Offset));
            using var hasher = IncrementalHash.CreateHash(HashAlgorithmName.SHA1);
            int position = 0;
            foreach (var skip in skipped)
            {
                if (skip.Size <= 0)
                    continue;
                hasher.AppendData(bytes, position, skip.Offset - position);
                position = skip.Offset + skip.Size;
            }
            // Covers everything after the last skipped range; this is zero bytes when the
            // certificate ends the file.
            hasher.AppendData(bytes, position, bytes.Length - position);
            sha1 = HashString(hasher.GetHashAndReset());
            return WindowsImageError.Ok;
        }

        /// <summary>
        /// An executable with the player linked in carries it in its code and data sections: SHA-1
        /// of the code section followed by the data section.
        /// </summary>
        public static WindowsImageError HashUnityPlayerExecutable(string path, out string sha1)
        {
            sha1 = null;
            var bytes = File.ReadAllBytes(path);
            var error = ReadExecutable(bytes, path, out var image);
            if (error != WindowsImageError.Ok)
                return error;

            using var hasher = IncrementalHash.CreateHash(HashAlgorithmName.SHA1);
            // Code comes before data; swapping them changes the hash. Headers, resources and
            // signature are left out, so only these two sections decide it.
            hasher.AppendData(bytes, image.Code.Value.Offset, image.Code.Value.Size);
            hasher.AppendData(bytes, image.Data.Value.Offset, image.Data.Value.Size);
            sha1 = HashString(hasher.GetHashAndReset());
            return WindowsImageError.Ok;
        }

        /// <summary>
        /// The served executable is a patched build of the same player: the target keeps its own
        /// headers and resources, and takes the served code and data sections.
        /// </summary>
        public static WindowsImageError UpdatePatchUsingTargetExecutableData(string targetPath, ref byte[] patchedBytes, string url)
        {
            // url stands in as the path, so errors about the served bytes name the download.
            var error = ReadExecutable(patchedBytes, url, out var patched);
            if (error != WindowsImageError.Ok)
                return error;
            var target = File.ReadAllBytes(targetPath);
            error = ReadExecutable(target, targetPath, out var targetImage);
            if (error != WindowsImageError.Ok)
                return error;
            // Code is copied in full, so its size must match exactly. For the data section only
            // the smaller of the two sizes is copied, and any remaining target bytes keep their
            // values.
            if (patched.Code.Value.Size != targetImage.Code.Value.Size)
                return WindowsImageError.MismatchingCodeSectionSize(targetPath);

            Array.Copy(patchedBytes, patched.Code.Value.Offset, target, targetImage.Code.Value.Offset, targetImage.Code.Value.Size);
            Array.Copy(patchedBytes, patched.Data.Value.Offset, target, targetImage.Data.Value.Offset, Math.Min(patched.Data.Value.Size, targetImage.Data.Value.Size));
            // patchedBytes is replaced only on success; after any error it still holds the served
            // bytes.
            patchedBytes = target;
            return WindowsImageError.Ok;
        }
    }
}
