using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace UnityApplicationPatcher.MacOS
{
   /// <summary>
   /// A window of Length bytes at Offset onto a byte array, so slices of one file can be read and
   /// changed in place.
   /// </summary>
   internal struct BinarySegment
   {
      public readonly byte[] WholeBinary;
      public readonly uint Offset;
      public readonly uint Length;

      public BinarySegment(byte[] wholeBinary) : this(wholeBinary, 0, (uint)wholeBinary.Length)
      {
      }

      public BinarySegment(byte[] wholeBinary, uint offset, uint length)
      {
         // A window past the end of the array is refused, so pointers into it stay in the array.
         if ((ulong)offset + length > (ulong)wholeBinary.Length)
            throw new System.ArgumentOutOfRangeException(nameof(length));
         WholeBinary = wholeBinary;
         Offset = offset;
         Length = length;
      }

      /// <summary>
      /// Offset is relative to this segment.
      /// </summary>
      public BinarySegment SubSegment(uint offset, uint length)
      {
         if ((ulong)offset + length > Length)
            throw new System.ArgumentOutOfRangeException(nameof(length));
         return new BinarySegment(WholeBinary, Offset + offset, length);
      }

      public ref byte GetPinnableReference()
      {
         return ref Unsafe.Add(ref MemoryMarshal.GetArrayDataReference(WholeBinary), (int)Offset);
      }
   }
}
