/*
 * Computes SHA-1 and SHA-256 digests of files and byte arrays, converts digests to and from
 * lowercase hex, and remembers file digests in a process-wide cache keyed by resolved path. A file
 * lookup accepts a cached hex digest only while the file's last-write UTC time equals the stored
 * timestamp. Otherwise the file is streamed through a per-thread hasher and buffer, and the entry
 * is rewritten. LoadCache replaces the whole dictionary from JSON, dropping entries computed
 * before it, and WriteCache saves whatever is present at that moment.
 */
using Newtonsoft.Json;
using NiceIO;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Security.Cryptography;

namespace UnityApplicationPatcher.MacOS
{
   public static class HashUtils
   {
      // Warning: pay attention to corner cases when using HashAlgorithm on more than one thread.
      // From tests it comes out as HashAlgorithm works fine in multithreaded code if Hasher is created on that thread.
      // That's the reason why we use thread static here.
      [ThreadStatic]
      private static HashAlgorithm s_SHA1;
      [ThreadStatic]
      private static HashAlgorithm s_SHA256;

      /// <summary>
      /// Thread-static fields start null on every thread, so GetHasher and GetFileDataBuffer create
      /// each one lazily; a field initializer would run only once.
      /// </summary>
      [ThreadStatic]
      private static byte[] s_FileDataBuffer;

      /// <summary>
      /// 16 MiB per thread; a larger file is hashed over several passes of the read loop.
      /// </summary>
      private const int kFileBufferSize = 1024 * 1024 * 16;

      /// <summary>
      /// Shared by all threads; the entries are structs, so a lookup yields a copy and every change
      /// must be written back through the indexer.
      /// </summary>
      private static ConcurrentDictionary<string, CacheEntry> s_HashCache = new ConcurrentDictionary<string, CacheEntry>();

      public static void LoadCache(NPath cacheFile)
      {
         s_HashCache = JsonConvert.DeserializeObject<ConcurrentDictionary<string, CacheEntry>>(cacheFile.ReadAllText());
      }

      public static void WriteCache(NPath cacheFile)
      {
         cacheFile.WriteAllText(JsonConvert.SerializeObject(s_HashCache));
      }

      private struct CacheEntry
      {
         public DateTime timestamp;
         public string sha1;
         public string sha256;
      }

      /// <summary>
      /// Parses two hex characters per byte, high nibble first, so "0aff" gives {0x0a, 0xff}; with
      /// an odd length the last character is ignored, and a non-hex character makes HexToDigit
      /// throw.
      /// </summary>
      private static byte[] ReadHashString(string s)
      {
         int byteCount = s.Length / 2;

         var bytes = new byte[byteCount];
         for (int i = 0; i < byteCount; ++i)
            bytes[i] = (byte)((HexToDigit(s[2 * i]) << 4) + HexToDigit(s[2 * i + 1]));

         return bytes;
      }

      /// <summary>
      /// Produces two lowercase hex digits per byte, high nibble first, so {0x0a, 0xff} becomes
      /// "0aff" and a 20-byte SHA-1 digest becomes 40 characters.
      /// </summary>
      public static string WriteHashString(byte[] data)
      {
         int hashLength = data.Length * 2;

         var hashNumber = new char[hashLength];

         for (int i = 0; i < data.Length; i++)
         {
            int currentValue = data[i];

            hashNumber[2 * i] = DigitToHex((byte)(currentValue >> 4));
            hashNumber[2 * i + 1] = DigitToHex((byte)(currentValue & 0x0F));
         }

         return new string(hashNumber);
      }

      private static byte[] HashFileImplementation(NPath file, HashType hashType)
      {
         using (var stream = new FileStream(file.ToString(), FileMode.Open, FileAccess.Read, FileShare.Read))
         {
            return HashFile(stream, hashType);
         }
      }

      public static byte[] HashFile(NPath file, HashType hashType)
      {
         string fileString = file.ResolveWithFileSystem().ToString();

         byte[] hash = null;

         CacheEntry entry;
         // A hit needs the stored timestamp to match the file's current last-write UTC time
         // exactly; any change to the file sends it to the full recompute below.
         if (s_HashCache.TryGetValue(fileString, out entry) && file.GetLastWriteTimeUtc() == entry.timestamp)
         {
            if (hashType == HashType.SHA1)
            {
               if (entry.sha1 != null)
                  return ReadHashString(entry.sha1);

               // The entry exists but lacks this digest type, so the file is hashed and the new
               // digest is stored beside the other one.
               hash = HashFileImplementation(file, hashType);
               entry.sha1 = WriteHashString(hash);
            }
            else if (hashType == HashType.SHA256)
            {
               if (entry.sha256 != null)
                  return ReadHashString(entry.sha256);

               hash = HashFileImplementation(file, hashType);
               entry.sha256 = WriteHashString(hash);
            }

            // Writes the modified copy back; without this the struct edits above would be lost.
            s_HashCache[fileString] = entry;
            return hash;
         }

         // On a miss or a stale entry, starting fresh drops any digest of the other type that
         // belonged to the old timestamp.
         entry = new CacheEntry();

         hash = HashFileImplementation(file, hashType);

         if (hashType == HashType.SHA1)
            entry.sha1 = WriteHashString(hash);
         else if (hashType == HashType.SHA256)
            entry.sha256 = WriteHashString(hash);

         entry.timestamp = file.GetLastWriteTimeUtc();
         s_HashCache[fileString] = entry;

         return hash;
      }

      /// <summary>
      /// On a miss this reads the file once and feeds both hashers, instead of making two passes.
      /// </summary>
      public static void HashFile(NPath file, out byte[] sha1Hash, out byte[] sha256Hash)
      {
         string fileString = file.ResolveWithFileSystem().ToString();

         CacheEntry entry;
         if (s_HashCache.TryGetValue(fileString, out entry) && file.GetLastWriteTimeUtc() == entry.timestamp)
         {
            if (entry.sha1 != null)
               sha1Hash = ReadHashString(entry.sha1);
            else
            {
               sha1Hash = HashFileImplementation(file, HashType.SHA1);
               entry.sha1 = WriteHashString(sha1Hash);
            }

            if (entry.sha256 != null)
               sha256Hash = ReadHashString(entry.sha256);
            else
            {
               sha256Hash = HashFileImplementation(file, HashType.SHA256);
               entry.sha256 = WriteHashString(sha256Hash);
            }

            s_HashCache[fileString] = entry;
            return;
         }

         entry = new CacheEntry();

         using (var stream = new FileStream(file.ToString(), FileMode.Open, FileAccess.Read, FileShare.Read))
         {
            HashFile(stream, out sha1Hash, out sha256Hash);
         }

         entry.sha1 = WriteHashString(sha1Hash);
         entry.sha256 = WriteHashString(sha256Hash);
         entry.timestamp = file.GetLastWriteTimeUtc();
         s_HashCache[fileString] = entry;
      }

      private static byte[] HashFile(FileStream file, HashType hashType)
      {
         // Rewinds first. An empty file gets the shared precomputed array, because for zero bytes
         // the loop below would never reach TransformFinalBlock.
         file.Seek(0, SeekOrigin.Begin);
         if (file.Length == 0)
         {
            return hashType == HashType.SHA1 ? s_EmptySha1 : s_EmptySha256;
         }

         long bytesToRead = file.Length;

         var buffer = GetFileDataBuffer();

         var hasher = GetHasher(hashType);
         try
         {
            while (bytesToRead > 0)
            {
               // Each outer pass reads one buffer-sized chunk: a 40 MiB file is read as 16, 16 and
               // 8 MiB, the first two through TransformBlock and the last through
               // TransformFinalBlock.
               int bytesToReadNow = (int)Math.Min(bytesToRead, buffer.Length);

               int bytesRead = 0;

               while (bytesToReadNow > 0)
               {
                  // Read may return fewer bytes than asked, so this loops until the chunk is full;
                  // a zero return means the file ended before the length seen at the start, which
                  // throws.
                  int readNow = file.Read(buffer, bytesRead, bytesToReadNow);
                  if (readNow == 0)
                     throw new EndOfStreamException(
                        "An unexpected end of file was reached while reading '" + file.Name + "'."
                     );

                  bytesRead += readNow;
                  bytesToReadNow -= readNow;
               }

               bytesToRead -= bytesRead;

               if (bytesToRead == 0)
               {
                  hasher.TransformFinalBlock(buffer, 0, bytesRead);
               }
               else
               {
                  hasher.TransformBlock(buffer, 0, bytesRead, buffer, 0);
               }
            }

            return hasher.Hash;
         }
         finally
         {
            // Resets this thread's reused hasher whether hashing succeeded or threw, so the next
            // call starts from a clean state.
            hasher.Initialize();
         }
      }

      /// <summary>
      /// Same chunked loop as the single-digest version, but each chunk goes to both hashers, so
      /// the file is read only once.
      /// </summary>
      private static void HashFile(FileStream file, out byte[] sha1Hash, out byte[] sha256Hash)
      {
         file.Seek(0, SeekOrigin.Begin);
         if (file.Length == 0)
         {
            sha1Hash = s_EmptySha1;
            sha256Hash = s_EmptySha256;
            return;
         }

         long bytesToRead = file.Length;

         var buffer = GetFileDataBuffer();

         var hasher1 = GetHasher(HashType.SHA1);
         var hasher256 = GetHasher(HashType.SHA256);
         try
         {
            while (bytesToRead > 0)
            {
               int bytesToReadNow = (int)Math.Min(bytesToRead, buffer.Length);

               int bytesRead = 0;

               while (bytesToReadNow > 0)
               {
                  int readNow = file.Read(buffer, bytesRead, bytesToReadNow);
                  if (readNow == 0)
                     throw new EndOfStreamException(
                        "An unexpected end of file was reached while reading '" + file.Name + "'."
                     );

                  bytesRead += readNow;
                  bytesToReadNow -= readNow;
               }

               bytesToRead -= bytesRead;

               if (bytesToRead == 0)
               {
                  hasher1.TransformFinalBlock(buffer, 0, bytesRead);
                  hasher256.TransformFinalBlock(buffer, 0, bytesRead);
               }
               else
               {
                  hasher1.TransformBlock(buffer, 0, bytesRead, buffer, 0);
                  hasher256.TransformBlock(buffer, 0, bytesRead, buffer, 0);
               }
            }

            sha1Hash = hasher1.Hash;
            sha256Hash = hasher256.Hash;
         }
         finally
         {
            hasher1.Initialize();
            hasher256.Initialize();
         }
      }

      public static byte[] ComputeHash(byte[] array, HashType hashType)
      {
         // Uses the calling thread's cached hasher; ComputeHash finalizes and resets it itself, so
         // no Initialize call is needed here.
         var hasher = GetHasher(hashType);
         return hasher.ComputeHash(array);
      }

      public static byte[] ComputeHash(byte[] array, int offset, int length, HashType hashType)
      {
         var hasher = GetHasher(hashType);
         return hasher.ComputeHash(array, offset, length);
      }

      public static byte GetHashSizeInBytes(HashType hashType)
      {
         var hasher = GetHasher(hashType);
         // HashSize is in bits: 160 for SHA-1 gives 20 and 256 for SHA-256 gives 32; checked makes
         // a size above 255 bytes throw instead of wrapping.
         return checked((byte)(hasher.HashSize / 8));
      }

      public static char DigitToHex(byte digit)
      {
         // Only 0 to 15 are valid; 10 to 15 map to lowercase 'a' to 'f', so 11 gives 'b'.
         if (digit >= 16)
            throw new ArgumentException("digit");

         if (digit < 10)
            return (char)(digit + '0');

         return (char)(digit - 10 + 'a');
      }

      public static byte HexToDigit(char hex)
      {
         // Accepts both cases, so 'B' and 'b' both give 11; any other character throws.
         if (hex >= '0' && hex <= '9')
         {
            return (byte)(hex - '0');
         }

         if (hex >= 'a' && hex <= 'f')
         {
            return (byte)(hex - 'a' + 10);
         }

         if (hex >= 'A' && hex <= 'F')
         {
            return (byte)(hex - 'A' + 10);
         }

         throw new ArgumentException("hex");
      }

      /// <summary>
      /// Digests of zero bytes, computed once by the type initializer; every empty-file call hands
      /// out these same arrays.
      /// </summary>
      private static readonly byte[] s_EmptySha1 = ComputeHash(new byte[] { }, HashType.SHA1);
      private static readonly byte[] s_EmptySha256 = ComputeHash(new byte[] { }, HashType.SHA256);

      private static HashAlgorithm GetHasher(HashType hashType)
      {
         switch (hashType)
         {
            case HashType.SHA1:
               // Created on first use on each thread; any type other than SHA1 or SHA256 falls
               // through to the NotSupportedException.
               return s_SHA1 ?? (s_SHA1 = SHA1.Create());

            case HashType.SHA256:
               return s_SHA256 ?? (s_SHA256 = SHA256.Create());
         }

         throw new NotSupportedException("Not supported hash type: " + hashType.ToString());
      }

      private static byte[] GetFileDataBuffer()
      {
         return s_FileDataBuffer ?? (s_FileDataBuffer = new byte[kFileBufferSize]);
      }
   }
}
