using System.Runtime.InteropServices;

namespace UnityApplicationPatcher.MacOS
{
   /// <summary>
   /// Code signing hash types, at the values a code directory stores in its hashType byte.
   /// </summary>
   public enum HashType : byte
   {
      SHA1 = 1,
      SHA256 = 2,
   }

   /// <summary>
   /// Magic numbers as a little-endian host reads them from the file.
   /// </summary>
   internal enum MachOMagicNumbers : uint
   {
      MachO32Bit = 0xfeedface,
      MachO64Bit = 0xfeedfacf,
      /// <summary>
      /// The big-endian code directory magic 0xfade0c02.
      /// </summary>
      CodeDirectory = 0x020cdefa,
   }

   internal enum CpuType : uint
   {
      X86 = 7,
      X86_64 = 0x01000007,
      ARM64 = 0x0100000c,
   }

   internal enum LoadCommandType : uint
   {
      Symtab = 0x2,
      IdDylib = 0xd,
      Segment64 = 0x19,
      CodeSignature = 0x1d,
   }

   [StructLayout(LayoutKind.Sequential)]
   internal struct LoadCommand
   {
      public LoadCommandType cmd;
      public uint cmdsize;
   }

   [StructLayout(LayoutKind.Sequential)]
   internal struct SymtabCommand
   {
      public LoadCommandType cmd;
      public uint cmdsize;
      public uint symoff;
      public uint nsyms;
      public uint stroff;
      public uint strsize;
   }

   /// <summary>
   /// LC_CODE_SIGNATURE: where the signature data lies in the file.
   /// </summary>
   [StructLayout(LayoutKind.Sequential)]
   internal struct CodeSignatureCommand
   {
      public LoadCommandType cmd;
      public uint cmdsize;
      public uint dataoff;
      public uint datasize;
   }

   /// <summary>
   /// LC_ID_DYLIB: name is the offset of the install name from the start of the command.
   /// </summary>
   [StructLayout(LayoutKind.Sequential)]
   internal struct DylibCommand
   {
      public LoadCommandType cmd;
      public uint cmdsize;
      public uint name;
      public uint timestamp;
      public uint currentVersion;
      public uint compatibilityVersion;
   }

   /// <summary>
   /// The multi-architecture header and its entries are big-endian.
   /// </summary>
   [StructLayout(LayoutKind.Sequential)]
   internal struct FatHeader
   {
      public BigEndianUInt magic;
      public BigEndianUInt archCount;
   }

   [StructLayout(LayoutKind.Sequential)]
   internal struct FatArchitecture
   {
      public BigEndianUInt cpuType;
      public BigEndianUInt cpuSubType;
      public BigEndianUInt offset;
      public BigEndianUInt size;
      public BigEndianUInt align;
   }
}
