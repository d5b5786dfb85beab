/*
 * Produces a hex SHA-1 fingerprint of a Mach-O dylib that does not depend on its code signature.
 * The file is loaded whole; a fat binary is split into its slices, and a thin one is treated as
 * one slice. Each 64-bit slice has its signature load command removed and zeroed, is cut at the
 * end of its string table, has one segment's sizes recomputed, and is then hashed. One slice
 * yields its digest directly, while two slices of a supported pair are joined in a fixed order and
 * hashed again.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityApplicationPatcher.MacOS
{
   public unsafe struct MachOHasher
   {
      private struct SingleArchHash
      {
         public byte[] Hash;
         public CpuType ArchCpuType;
      }

      private const HashType kHashType = HashType.SHA1;

      /// <summary>
      /// Edits header and segment fields through the pinned pointer and narrows image through ref,
      /// so the caller's segment ends at the string table's end; with no Symtab command it keeps
      /// its full length.
      /// </summary>
      private static SigningError CodeUnsignSingleArch(
         ref BinarySegment image,
         string path
      )
      {
         // Remove code signature 

         fixed (byte* b = &image.GetPinnableReference())
         {
            SegmentCommand64* segment64 = null;
            CodeSignatureCommand* codeSignatureCommand = null;
            uint actualLinkEditEnd = image.Length;

            var machHeader = (MachOHeader64*)b;
            // Each structure is checked to fit before the slice end before its fields are read; a
            // header that does not fit is reported as an invalid image.
            if ((byte*)(machHeader + 1) > b + image.Length)
            {
               return SigningError.InvalidMachO(path);
            }

            if (machHeader->magic != MachOMagicNumbers.MachO64Bit)
            {
               return SigningError.UnsupportedArchitecture(path);
            }

            uint curOffset = (uint)sizeof(MachOHeader64);
            // Walks the load commands by adding each command's cmdsize to the offset, starting
            // right after the 64-bit header.
            for (int cmdIndex = 0; cmdIndex < machHeader->ncmds; curOffset += ((LoadCommand*)(b + curOffset))->cmdsize, cmdIndex++)
            {
               var curCmd = (LoadCommand*)(b + curOffset);
               if (curCmd + 1 > b + image.Length)
               {
                  return SigningError.InvalidMachO(path);
               }

               switch (curCmd->cmd)
               {
                  case LoadCommandType.Segment64:
                     {
                        var curSegmentCommand = (SegmentCommand64*)curCmd;
                        if (curSegmentCommand + 1 > b + image.Length)
                        {
                           return SigningError.InvalidMachO(path);
                        }
                        // Keeps the segment whose data ends furthest into the file, and on a tie
                        // the earlier one stays; segments ending at 0x4000 and 0x9000 leave the
                        // second selected.
                        if (segment64 != null && segment64->fileoff + segment64->filesize >= curSegmentCommand->fileoff + curSegmentCommand->filesize)
                        {
                           continue;
                        }

                        segment64 = curSegmentCommand;
                     }
                     break;

                  case LoadCommandType.Symtab:
                     {
                        var symtabCommand = (SymtabCommand*)curCmd;
                        if (symtabCommand + 1 > b + image.Length)
                        {
                           return SigningError.InvalidMachO(path);
                        }

                        // The string table's end becomes the cut point and must lie inside the
                        // slice.
                        actualLinkEditEnd = symtabCommand->stroff + symtabCommand->strsize;
                        if (actualLinkEditEnd > image.Length)
                           return SigningError.InvalidMachO(path);
                     }
                     break;

                  case LoadCommandType.CodeSignature:
                     {
                        codeSignatureCommand = (CodeSignatureCommand*)curCmd;
                        if (codeSignatureCommand + 1 > b + image.Length)
                        {
                           return SigningError.InvalidMachO(path);
                        }

                        // The removal below only decrements ncmds and shrinks sizeofcmds, which
                        // fits only a command in final position, so a signature command anywhere
                        // else is rejected.
                        if (cmdIndex != machHeader->ncmds - 1)
                        {
                           return SigningError.SignatureSectionIsNotLast(path);
                        }
                     }
                     break;
               }
            }

            if (codeSignatureCommand != null)
            {
               // it is assumed that code signature is the last command
               machHeader->ncmds--;
               machHeader->sizeofcmds -= codeSignatureCommand->cmdsize;

               // zero out code signature
               for (uint i = codeSignatureCommand->cmdsize, j = 0; j < i; ++j)
               {
                  *(((byte*)codeSignatureCommand) + j) = 0;
               }
            }


            // exclude code signature from buffer

            image = image.SubSegment(0, actualLinkEditEnd);

            if (segment64 == null)
            {
               return SigningError.InvalidMachO(path);
            }

            // The chosen segment now reaches exactly to the new slice end, and vmsize is that
            // length rounded up to the page size: with 4 KiB pages a filesize of 0x5001 gives
            // (0x5001 + 0xFFF) & ~0xFFF = 0x6000.
            segment64->filesize = (image.Length - segment64->fileoff);
            const ulong pageSizeArm64 = 16 * 1024;
            const ulong pageSizeIntel = 4 * 1024;
            // ARM64 slices use 16 KiB pages; every other CPU type uses 4 KiB.
            ulong pageSize = machHeader->cputype == CpuType.ARM64 ? pageSizeArm64 : pageSizeIntel;
            segment64->vmsize = (segment64->filesize + pageSize - 1) & (~(pageSize - 1));
         }

         return SigningError.Ok;
      }

      private static SigningError AddMachOHashSingleArch(
         BinarySegment image,
         string path,
         ref List<SingleArchHash> singleArchHashes
      )
      {
         fixed (byte* b = &image.GetPinnableReference())
         {
            var machHeader = (MachOHeader64*)b;
            if ((byte*)(machHeader + 1) > b + image.Length)
            {
               return SigningError.InvalidMachO(path);
            }

            if (machHeader->magic != MachOMagicNumbers.MachO64Bit)
            {
               return SigningError.UnsupportedArchitecture(path);
            }

            // Remove codesign.
            {
               // image is passed by ref so that after unsigning it covers only the truncated
               // slice, and the digest below is taken over exactly that offset and length of the
               // backing array.
               var unsignResult = CodeUnsignSingleArch(ref image, path);
               if (unsignResult != SigningError.Ok)
                  return unsignResult;
            }

            singleArchHashes.Add(new SingleArchHash {
               Hash = HashUtils.ComputeHash(image.WholeBinary, (int)image.Offset, (int)image.Length, kHashType),
               ArchCpuType = machHeader->cputype
            });
         }

         return SigningError.Ok;
      }

      private static SigningError AddMachOHashes(
         string path,
         ref List<SingleArchHash> singleArchHashes
      )
      {
         var image = new BinarySegment(File.ReadAllBytes(path));
         fixed (byte* b = &image.GetPinnableReference())
         {
            var magic = (MachOMagicNumbers*)b;
            if ((byte*)magic + sizeof(uint) > b + image.Length)
            {
               return SigningError.InvalidMachO(path);
            }

            // When the first 32-bit word, read in host order, equals this constant, the buffer is
            // parsed as a FatHeader followed by archCount FatArchitecture records, and the table
            // is checked to fit in the file.
            if (*((uint*)magic) == 0xbebafeca)
            {
               var fatHeader = (FatHeader*)b;
               var archCommand = (FatArchitecture*)(fatHeader + 1);
               if ((byte*)archCommand + (uint)fatHeader->archCount * sizeof(FatArchitecture) > b + image.Length)
               {
                  return SigningError.InvalidMachO(path);
               }

               bool atleastOneArchSupported = false;
               for (int i = 0; i < (uint)fatHeader->archCount; ++i)
               {
                  var result = AddMachOHashSingleArch(
                     image.SubSegment(
                        (uint)archCommand[i].offset,
                        (uint)archCommand[i].size
                     ),
                     path,
                     ref singleArchHashes
                  );

                  if (result != SigningError.Ok)
                  {
                     // A slice that is not 64-bit Mach-O still gets an all-zero placeholder of the
                     // digest size (20 bytes for SHA-1), tagged with its fat entry's CPU type, so
                     // it still counts in the pair check; any other error aborts.
                     if (result.Error == SigningErrorType.UnsupportedArchitecture)
                     {
                        singleArchHashes.Add(new SingleArchHash { Hash = new byte[HashUtils.GetHashSizeInBytes(kHashType)], ArchCpuType = (CpuType)(uint)archCommand[i].cpuType });

                        continue;
                     }
                     return result;
                  }

                  atleastOneArchSupported = true;
               }

               // A fat file in which every slice became a placeholder is rejected.
               if (!atleastOneArchSupported)
               {
                  return SigningError.UnsupportedArchitecture(path);
               }
            }
            else
            {
               var result = AddMachOHashSingleArch(image, path, ref singleArchHashes);
               if (result != SigningError.Ok)
               {
                  return result;
               }
            }
         }

         return SigningError.Ok;
      }

      public static SigningError HashUnityPlayerDylib(string path, out string hash)
      {
         hash = null;

         var hashes = new List<SingleArchHash>();
         var result = AddMachOHashes(path, ref hashes);
         if (result != SigningError.Ok)
         {
            return result;
         }

         if (hashes.Count < 1)
         {
            return SigningError.InvalidMachO(path);
         }

         if (hashes.Count == 1)
         {
            // A single slice's digest is returned as 40 lowercase hex characters.
            hash = HashUtils.WriteHashString(hashes[0].Hash);

            return SigningError.Ok;
         }

         if (hashes.Count == 2)
         {
            // The accepted pairs are X86_64 with ARM64 and X86 with X86_64, in either order; the
            // first flag is set when they appear in that order and the second when reversed.
            bool x86x64arm64 = hashes[0].ArchCpuType == CpuType.X86_64 && hashes[1].ArchCpuType == CpuType.ARM64
            || hashes[0].ArchCpuType == CpuType.X86 && hashes[1].ArchCpuType == CpuType.X86_64;

            bool x86x64arm64_rev = hashes[1].ArchCpuType == CpuType.X86_64 && hashes[0].ArchCpuType == CpuType.ARM64
            || hashes[1].ArchCpuType == CpuType.X86 && hashes[0].ArchCpuType == CpuType.X86_64;

            if (!x86x64arm64 && !x86x64arm64_rev)
            {
               return SigningError.UnsupportedFatCPUType((uint)hashes[0].ArchCpuType, (uint)hashes[1].ArchCpuType);
            }

            // Orders the digests as X86_64 before ARM64, or X86 before X86_64, whatever the slice
            // order. ARM64 first and X86_64 second sets the reversed flag, giving hashes[1] then
            // hashes[0]. The 40 combined bytes are then hashed again.
            var combined = hashes[x86x64arm64 ? 0 : 1].Hash.Concat(hashes[x86x64arm64 ? 1 : 0].Hash).ToArray();

            hash = HashUtils.WriteHashString(HashUtils.ComputeHash(combined, kHashType));

            return SigningError.Ok;
         }

         // Three or more slices are rejected.
         return SigningError.UnsupportedFat(hashes.Count);
      }
   }
}
