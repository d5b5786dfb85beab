/*
 * Reverses the byte order of 32- and 64-bit integers. It also wraps them in structs that keep
 * their stored bits in big-endian order, while their conversions take and return native values.
 * Each wrapper has sequential layout and a single field, so it is exactly as large as the raw
 * integer and can sit inside structs laid over file bytes.
 */
using System;

namespace UnityApplicationPatcher.MacOS
{
   internal static class Endianess
   {
      //
      // 32 bit
      //

      public static uint Swap(uint number)
      {
         // Moves each byte to its mirrored position, so 0x11223344 becomes 0x44332211; the masks
         // keep the two middle shifts from carrying in neighbouring bytes.
         return (number >> 0x18) | 
                ((number >> 0x8) & 0x0000FF00) |
                ((number << 0x8) & 0x00FF0000) |
                (number << 0x18);
      }

      //
      // 64 bit
      //

      public static ulong Swap(ulong number)
      {
         // Swaps each 32-bit half and exchanges the halves, so 0x0102030405060708 becomes
         // 0x0807060504030201; the addition acts like OR because the halves never overlap.
         var lower = Swap((uint)number);
         var upper = Swap((uint)(number >> 32));
         return ((ulong)lower << 32) + upper;
      }
   }

   [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
   internal struct BigEndianUInt: IFormattable
   {
      /// <summary>
      /// Holds the bytes exactly as stored; the swap is unconditional, so this field equals the
      /// big-endian form only on a little-endian host.
      /// </summary>
      private uint m_RawValue;

      public static implicit operator uint(BigEndianUInt value)
      {
         return Endianess.Swap(value.m_RawValue);
      }

      public static explicit operator int(BigEndianUInt value)
      {
         return (int)(uint)value;
      }

      public static implicit operator BigEndianUInt(uint value)
      {
         var result = new BigEndianUInt();
         result.m_RawValue = Endianess.Swap(value);
         return result;
      }

      public override string ToString()
      {
         return Endianess.Swap(m_RawValue).ToString();
      }

      public string ToString(string format, IFormatProvider formatProvider)
      {
         return Endianess.Swap(m_RawValue).ToString(format, formatProvider);
      }
   }

   [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
   internal struct BigEndianULong: IFormattable
   {
      private ulong m_RawValue;

      public static implicit operator ulong(BigEndianULong value)
      {
         return Endianess.Swap(value.m_RawValue);
      }

      public static explicit operator long(BigEndianULong value)
      {
         return (long)(ulong)value;
      }

      public static implicit operator BigEndianULong(ulong value)
      {
         var result = new BigEndianULong();
         result.m_RawValue = Endianess.Swap(value);
         return result;
      }

      public override string ToString()
      {
         return Endianess.Swap(m_RawValue).ToString();
      }

      public string ToString(string format, IFormatProvider formatProvider)
      {
         return Endianess.Swap(m_RawValue).ToString(format, formatProvider);
      }
   }
}
