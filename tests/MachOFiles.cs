using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

/// <summary>
/// Writes small Mach-O files: a thin 64-bit image (segments, symtab, optional LC_ID_DYLIB and code
/// signature at the end), a fat file of such slices, and code signature blobs.
/// </summary>
static class MachOFiles
{
    public const uint Arm64 = 0x0100000c, X86_64 = 0x01000007;
    public const string BundleInstallName = "@executable_path/../Frameworks/UnityPlayer.dylib";
    public const string ServerInstallName = "@executable_path/UnityPlayer.dylib";
    /// <summary>
    /// Code starts at byte 1024, so all load commands must fit below it. __LINKEDIT follows the
    /// code.
    /// </summary>
    const int CodeOffset = 1024, StringsSize = 16;

    static byte[] UInts(params uint[] values) => values.SelectMany(BitConverter.GetBytes).ToArray();
    static byte[] BigEndian(params uint[] values) => values.SelectMany(v => BitConverter.GetBytes(BinaryPrimitives.ReverseEndianness(v))).ToArray();

    static byte[] Segment(string name, ulong fileOffset, ulong fileSize)
    {
        var command = new List<byte>(UInts(0x19, 72));
        command.AddRange(Encoding.ASCII.GetBytes(name.PadRight(16, '\0')));
        // The order is vmaddr, vmsize, fileoff, filesize. vmsize is rounded up to 0x4000, e.g.
        // 1035 becomes 0x4000.
        foreach (var value in new ulong[] { fileOffset, (fileSize + 0x3fff) & ~0x3ffful, fileOffset, fileSize })
            command.AddRange(BitConverter.GetBytes(value));
        // maxprot and initprot are both 5 (read and execute), with no sections and no flags.
        command.AddRange(UInts(5, 5, 0, 0));
        return command.ToArray();
    }

    public static byte[] Thin(uint cpu = Arm64, string code = "player code", string installName = BundleInstallName,
        byte[] signature = null, bool signatureNotLast = false, uint magic = 0xfeedfacf)
    {
        // With the default code, this is 1024 + 11 = 1035.
        uint linkEdit = (uint)(CodeOffset + code.Length);
        var commands = new List<byte[]> { Segment("__TEXT", 0, linkEdit), Segment("__LINKEDIT", linkEdit, StringsSize + (uint)(signature?.Length ?? 0)) };
        // LC_SYMTAB with no symbols and a 16-byte string table at the start of __LINKEDIT.
        var symtab = UInts(2, 24, 0, 0, linkEdit, StringsSize);
        // LC_CODE_SIGNATURE points just past the string table.
        var codeSignature = signature == null ? null : UInts(0x1d, 16, linkEdit + StringsSize, (uint)signature.Length);
        // Putting this command before the others produces the file that
        // HashRefusesWhatItCannotHash expects to be refused.
        if (signatureNotLast)
            commands.Add(codeSignature);
        commands.Add(symtab);
        if (installName != null)
        {
            var name = Encoding.ASCII.GetBytes(installName + "\0");
            // Rounded up to 8 bytes: the bundle name's 48 characters plus NUL give 24 + 49 = 73,
            // which rounds to 80.
            var size = (uint)(24 + name.Length + 7) & ~7u;
            // LC_ID_DYLIB with the name at offset 24 and current and compatibility versions of
            // 1.0.0.
            commands.Add(UInts(0xd, size, 24, 0, 0x10000, 0x10000).Concat(name).Concat(new byte[size - 24 - name.Length]).ToArray());
        }
        if (signature != null && !signatureNotLast)
            commands.Add(codeSignature);

        var file = new byte[linkEdit + StringsSize + (signature?.Length ?? 0)];
        // mach_header_64 with filetype 6 (MH_DYLIB). It is 32 bytes long, so the commands start at
        // 32.
        UInts(magic, cpu, 0, 6, (uint)commands.Count, (uint)commands.Sum(c => c.Length), 0, 0).CopyTo(file, 0);
        int offset = 32;
        foreach (var command in commands)
        {
            command.CopyTo(file, offset);
            offset += command.Length;
        }
        Encoding.ASCII.GetBytes(code).CopyTo(file, CodeOffset);
        signature?.CopyTo(file, linkEdit + StringsSize);
        return file;
    }

    public static byte[] Fat(params (uint Cpu, byte[] Slice)[] slices)
    {
        var file = new List<byte>(BigEndian(0xcafebabe, (uint)slices.Length));
        // Each slice starts on a 0x4000 boundary, matching the align of 14 (2^14) in its fat_arch.
        uint offset = 0x4000;
        foreach (var (cpu, slice) in slices)
        {
            file.AddRange(BigEndian(cpu, 0, offset, (uint)slice.Length, 14));
            offset += (uint)(slice.Length + 0x3fff) & ~0x3fffu;
        }
        foreach (var (_, slice) in slices)
        {
            // Pads to the same boundary used for the offsets above, so the two agree.
            file.AddRange(new byte[((file.Count + 0x3fff) & ~0x3fff) - file.Count]);
            file.AddRange(slice);
        }
        return file.ToArray();
    }

    /// <summary>
    /// An embedded signature: a code directory (flags 0x10000 is the hardened runtime) and, when
    /// entitlements are given, an entitlements blob holding them as a plist.
    /// </summary>
    public static byte[] Signature(bool hardenedRuntime, params string[] entitlements)
    {
        var blobs = new List<(uint Type, byte[] Blob)>();
        var identifier = Encoding.ASCII.GetBytes("com.example.game\0");
        var directory = BigEndian(0xfade0c02, (uint)(88 + identifier.Length), 0x20400, hardenedRuntime ? 0x10000u : 0, 88, 88, 0, 0, 0)
            .Concat(new byte[] { 20, 1, 0, 12 }).Concat(new byte[52]).Concat(identifier).ToArray();
        blobs.Add((0, directory));
        if (entitlements.Length > 0)
        {
            var plist = Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"UTF-8\"?><plist version=\"1.0\"><dict>" +
                string.Concat(entitlements.Select(e => $"<key>{e}</key><true/>")) + "</dict></plist>");
            // The entitlements blob goes in slot 5.
            blobs.Add((5, BigEndian(0xfade7171, (uint)(8 + plist.Length)).Concat(plist).ToArray()));
        }
        // The superblob header is 12 bytes plus 8 per index entry, so with two blobs the first
        // starts at 28.
        var header = 12 + 8 * blobs.Count;
        var index = new List<byte>();
        uint offset = (uint)header;
        foreach (var (type, blob) in blobs)
        {
            index.AddRange(BigEndian(type, offset));
            offset += (uint)blob.Length;
        }
        return BigEndian(0xfade0cc0, offset, (uint)blobs.Count).Concat(index).Concat(blobs.SelectMany(b => b.Blob)).ToArray();
    }

    public static string Write(string path, byte[] bytes)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllBytes(path, bytes);
        return path;
    }
}
