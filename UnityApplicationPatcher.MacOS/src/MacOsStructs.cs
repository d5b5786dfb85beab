/*
 * Declares sequential-layout structs that match the Mach-O header, the segment load command and
 * the code directory, so raw image bytes can be read and patched through pointers. The 32- and
 * 64-bit header and segment structs implement shared interfaces through explicit members. These
 * let code read magic, CPU type, command counts, segment name and file offset, and rewrite counts
 * and sizes, without knowing the width. Most code directory fields use big-endian wrappers, and
 * the struct can report how many bytes a given version uses.
 */
using System.Runtime.InteropServices;

namespace UnityApplicationPatcher.MacOS
{
   internal interface IMachOHeader
   {
      MachOMagicNumbers Magic { get; }
      CpuType CpuType { get; }
      uint NCmds { get; set; }
      uint SizeOfCmds { get; set; }
   }

   [StructLayout(LayoutKind.Sequential)]
   internal unsafe struct MachOHeader32: IMachOHeader
   {
      public MachOMagicNumbers magic;
      public CpuType cputype;
      public int cpusubtype;
      public uint filetype;
      public uint ncmds;
      public uint sizeofcmds;
      public uint flags;

      MachOMagicNumbers IMachOHeader.Magic { get { return magic; } }
      CpuType IMachOHeader.CpuType { get { return cputype; } }
      uint IMachOHeader.NCmds { get { return ncmds; } set { ncmds = value; } }
      uint IMachOHeader.SizeOfCmds { get { return sizeofcmds; } set { sizeofcmds = value; } }
   }

   [StructLayout(LayoutKind.Sequential)]
   internal unsafe struct MachOHeader64: IMachOHeader
   {
      public MachOMagicNumbers magic;
      public CpuType cputype;
      public int cpusubtype;
      public uint filetype;
      public uint ncmds;
      public uint sizeofcmds;
      public uint flags;
      /// <summary>
      /// This extra word is what makes the 64-bit header longer than the 32-bit one, so the two
      /// sizeof values differ.
      /// </summary>
      public uint reserved;

      MachOMagicNumbers IMachOHeader.Magic { get { return magic; } }
      CpuType IMachOHeader.CpuType { get { return cputype; } }
      uint IMachOHeader.NCmds { get { return ncmds; } set { ncmds = value; } }
      uint IMachOHeader.SizeOfCmds { get { return sizeofcmds; } set { sizeofcmds = value; } }
   }

   internal interface ISegmentCommand
   {
      string SegName { get; }
      ulong FileOff { get; }
      ulong FileSize { get; set; }
      ulong VMSize { set; }
   }

   [StructLayout(LayoutKind.Sequential)]
   internal unsafe struct SegmentCommand32: ISegmentCommand
   {
      public uint cmd;
      public uint cmdsize;
      public fixed byte segname[16];
      public uint vmaddr;
      public uint vmsize;
      public uint fileoff;
      public uint filesize;
      public int maxprot;
      public int initprot;
      public uint nsects;
      public uint flags;

      string ISegmentCommand.SegName
      {
         get
         {
            // The name field is 16 bytes and has no terminator when all 16 are used, so the length
            // counts up to the first zero or to 16, whichever comes first; "__TEXT" yields 6.
            fixed (byte* name = segname)
            {
               int length = 0;
               for (int i = 0; i < 16 && name[i] != 0; i++)
                  length++;
               return Marshal.PtrToStringUTF8((System.IntPtr)name, length);
            }
         }
      }
      ulong ISegmentCommand.FileOff { get { return fileoff; } }
      /// <summary>
      /// The 32-bit command stores offsets and sizes as uint, so the ulong setters drop the upper
      /// 32 bits.
      /// </summary>
      ulong ISegmentCommand.FileSize { get { return filesize; } set { filesize = (uint)value; } }
      ulong ISegmentCommand.VMSize { set { vmsize = (uint)value; } } 
   }

   [StructLayout(LayoutKind.Sequential)]
   internal unsafe struct SegmentCommand64: ISegmentCommand
   {
      public uint cmd;
      public uint cmdsize;
      public fixed byte segname[16];
      public ulong vmaddr;
      public ulong vmsize;
      public ulong fileoff;
      public ulong filesize;
      public int maxprot;
      public int initprot;
      public uint nsects;
      public uint flags;

      string ISegmentCommand.SegName
      {
         get
         {
            fixed (byte* name = segname)
            {
               int length = 0;
               for (int i = 0; i < 16 && name[i] != 0; i++)
                  length++;
               return Marshal.PtrToStringUTF8((System.IntPtr)name, length);
            }
         }
      }
      ulong ISegmentCommand.FileOff { get { return fileoff; } }
      ulong ISegmentCommand.FileSize { get { return filesize; } set { filesize = value; } }
      ulong ISegmentCommand.VMSize { set { vmsize = value; } }
   }

   [StructLayout(LayoutKind.Sequential)]
   internal unsafe struct CodeDirectory_v0x20500
   {
      /// <summary>
      /// Magic keeps its enum type, while the other multi-byte header words are big-endian
      /// wrappers, so reading them through the implicit conversion yields host values.
      /// </summary>
      public MachOMagicNumbers magic;
      public BigEndianUInt length;
      public BigEndianUInt version;
      public BigEndianUInt flags;
      public BigEndianUInt hashOffset;
      public BigEndianUInt identOffset;
      public BigEndianUInt nSpecialSlots;
      public BigEndianUInt nCodeSlots;
      public BigEndianUInt codeLimit;
      /// <summary>
      /// Single-byte fields need no byte swapping.
      /// </summary>
      public byte hashSize;
      public HashType hashType;
      public byte platform;
      public byte pageSize;
      public BigEndianUInt spare2;
      public BigEndianUInt scatterOffset;
      public BigEndianUInt teamOffset;
      public BigEndianUInt spare3;
      public BigEndianULong codeLimit64;

      public BigEndianULong execSegBase;
      public BigEndianULong execSegLimit;
      public BigEndianULong execSegFlags;

      public BigEndianUInt runtime;
      public BigEndianUInt preEncryptOffset;

      /// <summary>
      /// Returns the header length a directory of this version uses, taken as the offset of the
      /// first field that version lacks. For example, 0x20250 falls in the below-0x20300 branch and
      /// ends before spare3, so it includes teamOffset. Versions 0x20500 and above use the whole
      /// struct.
      /// </summary>
      public static int GetSize(uint version)
      {
         if (version < 0x20100)
         {
            return (int)Marshal.OffsetOf(typeof(CodeDirectory_v0x20500), nameof(scatterOffset));
         }
         else if (version < 0x20200)
         {
            return (int)Marshal.OffsetOf(typeof(CodeDirectory_v0x20500), nameof(teamOffset));
         }
         else if (version < 0x20300)
         {
            return (int)Marshal.OffsetOf(typeof(CodeDirectory_v0x20500), nameof(spare3));
         }
         else if (version < 0x20400)
         {
            return (int)Marshal.OffsetOf(typeof(CodeDirectory_v0x20500), nameof(execSegBase));
         }
         else if (version < 0x20500)
         {
            return (int)Marshal.OffsetOf(typeof(CodeDirectory_v0x20500), nameof(runtime));
         }

         return sizeof(CodeDirectory_v0x20500);
      }

      public int GetSize()
      {
         // version is stored big-endian, so the implicit conversion swaps it before the
         // comparisons.
         return GetSize(version);
      }
   }
}
