using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace UnityApplicationPatcher.MacOS
{
   /// <summary>
   /// Reads what the macOS patcher needs to know of a bundle and its Mach-O files: the install name
   /// of a library, the bundle's executable, the architectures, and the code signature's hardened
   /// runtime and entitlements.
   /// </summary>
   public static unsafe class MachOHelper
   {
      private const uint kEmbeddedSignatureMagic = 0xfade0cc0;
      private const uint kEntitlementsMagic = 0xfade7171;
      private const uint kCodeDirectorySlot = 0;
      private const uint kEntitlementsSlot = 5;
      /// <summary>
      /// CS_RUNTIME: the code directory flag of the hardened runtime.
      /// </summary>
      private const uint kHardenedRuntimeFlag = 0x10000;
      private const string kDisableLibraryValidationEntitlement = "com.apple.security.cs.disable-library-validation";

      /// <summary>
      /// The 64-bit slices of a thin or fat file; null when it is not such a Mach-O file.
      /// </summary>
      private static List<BinarySegment> GetSlices(string path)
      {
         if (!File.Exists(path))
            return null;
         var image = new BinarySegment(File.ReadAllBytes(path));
         if (image.Length < sizeof(MachOHeader64))
            return null;

         var slices = new List<BinarySegment>();
         fixed (byte* b = &image.GetPinnableReference())
         {
            // This is the multi-architecture header magic as read on a little-endian host.
            if (*(uint*)b == 0xbebafeca)
            {
               var fatHeader = (FatHeader*)b;
               var archCommand = (FatArchitecture*)(fatHeader + 1);
               if ((byte*)archCommand + (ulong)(uint)fatHeader->archCount * (ulong)sizeof(FatArchitecture) > b + image.Length)
                  return null;
               for (int i = 0; i < (uint)fatHeader->archCount; ++i)
               {
                  if ((ulong)(uint)archCommand[i].offset + (uint)archCommand[i].size > image.Length)
                     return null;
                  slices.Add(image.SubSegment(archCommand[i].offset, archCommand[i].size));
               }
            }
            else
            {
               slices.Add(image);
            }
         }

         slices.RemoveAll(slice => slice.Length < sizeof(MachOHeader64) || ReadUInt(slice, 0) != (uint)MachOMagicNumbers.MachO64Bit);
         return slices.Count == 0 ? null : slices;
      }

      private static uint ReadUInt(BinarySegment segment, uint offset)
      {
         fixed (byte* b = &segment.GetPinnableReference())
            return *(uint*)(b + offset);
      }

      private static uint ReadBigEndianUInt(BinarySegment segment, uint offset)
      {
         return Endianess.Swap(ReadUInt(segment, offset));
      }

      /// <summary>
      /// The offsets of a slice's load commands of one type; empty when the commands run past the
      /// slice.
      /// </summary>
      private static List<uint> FindLoadCommands(BinarySegment slice, LoadCommandType type)
      {
         var found = new List<uint>();
         fixed (byte* b = &slice.GetPinnableReference())
         {
            var machHeader = (MachOHeader64*)b;
            uint curOffset = (uint)sizeof(MachOHeader64);
            for (int cmdIndex = 0; cmdIndex < machHeader->ncmds; cmdIndex++)
            {
               if ((ulong)curOffset + (ulong)sizeof(LoadCommand) > slice.Length)
                  return new List<uint>();
               var curCmd = (LoadCommand*)(b + curOffset);
               if (curCmd->cmd == type)
                  found.Add(curOffset);
               if (curCmd->cmdsize == 0)
                  break;
               curOffset += curCmd->cmdsize;
            }
         }
         return found;
      }

      public static string GetIdDylibPath(string path)
      {
         foreach (var slice in GetSlices(path) ?? new List<BinarySegment>())
         {
            foreach (var offset in FindLoadCommands(slice, LoadCommandType.IdDylib))
            {
               fixed (byte* b = &slice.GetPinnableReference())
               {
                  var command = (DylibCommand*)(b + offset);
                  if (offset + (ulong)sizeof(DylibCommand) > slice.Length || command->name >= command->cmdsize || offset + (ulong)command->cmdsize > slice.Length)
                     continue;
                  var name = b + offset + command->name;
                  int length = 0;
                  while (length < command->cmdsize - command->name && name[length] != 0)
                     length++;
                  return Encoding.UTF8.GetString(name, length);
               }
            }
         }
         return null;
      }

      public static string GetBundleExecutablePath(string bundlePath)
      {
         var plistPath = Path.Combine(bundlePath, "Contents", "Info.plist");
         if (!File.Exists(plistPath))
            return null;
         try
         {
            var name = GetPlistValue(XDocument.Load(plistPath), "CFBundleExecutable");
            return string.IsNullOrEmpty(name?.Value) ? null : Path.Combine(bundlePath, "Contents", "MacOS", name.Value);
         }
         catch (System.Xml.XmlException)
         {
            return null;
         }
      }

      /// <summary>
      /// The value element after the given key in a plist's top dictionary.
      /// </summary>
      private static XElement GetPlistValue(XDocument plist, string key)
      {
         var keyElement = plist.Root?.Element("dict")?.Elements("key").FirstOrDefault(k => k.Value == key);
         return keyElement?.ElementsAfterSelf().FirstOrDefault();
      }

      public static string GetUnityPlayerArchitecture(string path)
      {
         var slices = GetSlices(path);
         if (slices == null)
            return null;
         var names = slices.Select(slice => (CpuType)ReadUInt(slice, 4) switch {
            CpuType.ARM64 => "arm64",
            CpuType.X86_64 => "x86_64",
            CpuType.X86 => "x86",
            var other => ((uint)other).ToString()
         });
         return string.Join(" ", names);
      }

      /// <summary>
      /// codeSigned: the bundle's executable carries a code signature. loadsModifiedLibraries:
      /// false only when that signature uses the hardened runtime without the
      /// disable-library-validation entitlement, so a patched library would not load until the
      /// app is signed again by its owner.
      /// </summary>
      public static SigningError GetSigningInfo(string bundlePath, out bool codeSigned, out bool loadsModifiedLibraries)
      {
         codeSigned = false;
         loadsModifiedLibraries = true;

         var executablePath = GetBundleExecutablePath(bundlePath);
         if (executablePath == null || !File.Exists(executablePath))
            return SigningError.Ok;

         var slices = GetSlices(executablePath);
         if (slices == null)
            return SigningError.InvalidMachO(executablePath);

         foreach (var slice in slices)
         {
            var signatureCommands = FindLoadCommands(slice, LoadCommandType.CodeSignature);
            if (signatureCommands.Count == 0)
               continue;

            uint dataOffset, dataSize;
            fixed (byte* b = &slice.GetPinnableReference())
            {
               var command = (CodeSignatureCommand*)(b + signatureCommands[0]);
               dataOffset = command->dataoff;
               dataSize = command->datasize;
            }
            if ((ulong)dataOffset + dataSize > slice.Length || dataSize < 12)
               return SigningError.InvalidMachO(executablePath);

            var signature = slice.SubSegment(dataOffset, dataSize);
            if (ReadBigEndianUInt(signature, 0) != kEmbeddedSignatureMagic)
               return SigningError.InvalidMachO(executablePath);

            codeSigned = true;
            bool hardenedRuntime = false;
            bool disablesLibraryValidation = false;
            uint count = ReadBigEndianUInt(signature, 8);
            if (12 + (ulong)count * 8 > signature.Length)
               return SigningError.InvalidMachO(executablePath);
            for (uint i = 0; i < count; i++)
            {
               uint slot = ReadBigEndianUInt(signature, 12 + i * 8);
               uint offset = ReadBigEndianUInt(signature, 16 + i * 8);
               if ((ulong)offset + 8 > signature.Length)
                  return SigningError.InvalidMachO(executablePath);
               var blob = signature.SubSegment(offset, signature.Length - offset);

               if (slot == kCodeDirectorySlot)
               {
                  fixed (byte* b = &blob.GetPinnableReference())
                  {
                     var codeDirectory = (CodeDirectory_v0x20500*)b;
                     if (codeDirectory->magic != MachOMagicNumbers.CodeDirectory || blob.Length < CodeDirectory_v0x20500.GetSize(codeDirectory->version))
                        return SigningError.InvalidMachO(executablePath);
                     hardenedRuntime |= (codeDirectory->flags & kHardenedRuntimeFlag) != 0;
                  }
               }
               else if (slot == kEntitlementsSlot)
               {
                  uint length = ReadBigEndianUInt(blob, 4);
                  if (ReadBigEndianUInt(blob, 0) != kEntitlementsMagic || length < 8 || length > blob.Length)
                     return EntitlementsError(executablePath);
                  try
                  {
                     var plist = XDocument.Parse(Encoding.UTF8.GetString(blob.WholeBinary, (int)blob.Offset + 8, (int)length - 8));
                     disablesLibraryValidation |= GetPlistValue(plist, kDisableLibraryValidationEntitlement)?.Name == "true";
                  }
                  catch (System.Xml.XmlException)
                  {
                     return EntitlementsError(executablePath);
                  }
               }
            }

            if (hardenedRuntime && !disablesLibraryValidation)
               loadsModifiedLibraries = false;
         }

         return SigningError.Ok;
      }

      private static SigningError EntitlementsError(string path)
      {
         return new SigningError(SigningErrorType.UnsupportedEntitlements, LogString.kFailedToProcessCodeSignatureEntitlementsSectionFor_0_UnsupportedFormat, path);
      }
   }
}
