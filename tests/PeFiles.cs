using System;
using System.Linq;
using System.Text;

/// <summary>
/// Writes small PE32+ images: named sections of raw data at 0x200 alignment, and optionally a
/// certificate (with a checksum) at the end, as signing leaves them.
/// </summary>
static class PeFiles
{
    public const ushort Amd64 = 0x8664;

    public static byte[] Build(ushort machine, (string Name, string Data)[] sections, byte[] certificate = null)
    {
        // The optional header follows the 4-byte signature and the 20-byte file header; 240 bytes
        // is the PE32+ optional header with 16 data directories.
        const int peOffset = 0x40, optionalHeader = peOffset + 24, optionalSize = 240, sectionTable = optionalHeader + optionalSize;
        // Section data starts at the first 0x200 boundary after the 40-byte section headers: with
        // three sections, 0x158 + 120 = 0x1d0, which rounds up to 0x200.
        int position = (sectionTable + sections.Length * 40 + 0x1ff) & ~0x1ff;
        // Each section's data is zero-padded to a multiple of 0x200, so empty data stays
        // zero-length.
        var raw = sections.Select(s => Encoding.ASCII.GetBytes(s.Data)).Select(d => d.Concat(new byte[((d.Length + 0x1ff) & ~0x1ff) - d.Length]).ToArray()).ToArray();
        int end = position + raw.Sum(r => r.Length);
        var file = new byte[end + (certificate?.Length ?? 0)];

        void Put(int offset, long value, int size) => BitConverter.GetBytes(value).AsSpan(0, size).CopyTo(file.AsSpan(offset));
        file[0] = (byte)'M';
        file[1] = (byte)'Z';
        Put(0x3c, peOffset, 4);
        Encoding.ASCII.GetBytes("PE\0\0").CopyTo(file, peOffset);
        Put(peOffset + 4, machine, 2);
        Put(peOffset + 6, sections.Length, 2);
        Put(peOffset + 20, optionalSize, 2);
        Put(optionalHeader, 0x20b, 2);
        Put(optionalHeader + 108, 16, 4);
        for (int i = 0; i < sections.Length; i++)
        {
            int header = sectionTable + i * 40;
            // A name longer than 8 bytes would overwrite the size field that follows it.
            Encoding.ASCII.GetBytes(sections[i].Name).CopyTo(file, header);
            Put(header + 8, raw[i].Length, 4);
            Put(header + 12, 0x1000 * (i + 1), 4);
            Put(header + 16, raw[i].Length, 4);
            Put(header + 20, position, 4);
            raw[i].CopyTo(file, position);
            position += raw[i].Length;
        }
        if (certificate != null)
        {
            Put(optionalHeader + 64, 0x1234567, 4);
            // Data directory 4 holds a file offset rather than an RVA, and it points just past the
            // last section.
            Put(optionalHeader + 112 + 4 * 8, end, 4);
            Put(optionalHeader + 112 + 4 * 8 + 4, certificate.Length, 4);
            certificate.CopyTo(file, end);
        }
        return file;
    }

    public static byte[] Player(string code, string resources = "target resources", int codeSize = 0x200) =>
        Build(Amd64, new[] { (".text", code.PadRight(codeSize, '.')), (".rdata", "data of " + code), (".rsrc", resources) });
}
