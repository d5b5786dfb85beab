/*
 * Uses libc's stat64 and chmod through P/Invoke to add execute bits to a file. The mode flags hold
 * the standard POSIX permission values written in decimal. The private structs mirror the Darwin
 * stat layout field by field, so the native call can fill stat_struct directly.
 */
using System;
using System.Runtime.InteropServices;

/// <summary>
/// POSIX API wrapper
/// </summary>
public static class Posix
{
    /// <summary>
    /// File mode
    /// </summary>
    [Flags]
    enum mode_t : ushort
    {
        /// <summary>
        /// Decimal forms of the usual octal modes: 448 is 0700, 64 is 0100 and 8 is 0010.
        /// </summary>
        S_IRWXU = 448,
        S_IRUSR = 256,
        S_IWUSR = 128,
        S_IXUSR = 64,
        S_IRWXG = 56,
        S_IRGRP = 32,
        S_IWGRP = 16,
        S_IXGRP = 8,
        S_IRWXO = 7,
        S_IROTH = 4,
        S_IWOTH = 2,
        S_IXOTH = 1,
        S_ISUID = 2048,
        S_ISGID = 1024,
        S_ISVTX = 512
    }

    struct __darwin_ino64_t
    {
        public ulong value;
    }

    struct blkcnt_t
    {
        public long value;
    }

    struct blksize_t
    {
        public int value;
    }

    struct dev_t
    {
        public int value;
    }

    struct gid_t
    {
        public uint value;
    }

    struct nlink_t
    {
        public ushort value;
    }

    struct off_t
    {
        public long value;
    }
    
    /// <summary>
    /// Field order and sizes must match the native structure, because marshalling lays the fields
    /// out in sequence. Reordering or resizing one field moves every field after it, st_mode
    /// included.
    /// </summary>
    struct stat_struct
    {
        public dev_t st_dev;
        public mode_t st_mode;
        public nlink_t st_nlink;
        public __darwin_ino64_t st_ino;
        public uid_t st_uid;
        public gid_t st_gid;
        public dev_t st_rdev;
        public timespec st_atimespec;
        public timespec st_mtimespec;
        public timespec st_ctimespec;
        public timespec st_birthtimespec;
        public off_t st_size;
        public blkcnt_t st_blocks;
        public blksize_t st_blksize;
        public uint st_flags;
        public uint st_gen;
        public int st_lspare;
        public long st_qspare0;
        public long st_qspare1;
    }

    struct time_t
    {
        public long value;
    }

    struct timespec
    {
        public time_t tv_sec;
        public long tv_nsec;
    }

    struct uid_t
    {
        public uint value;
    }
    
    [DllImport("libc", SetLastError = true)]
    static extern int stat64([MarshalAs(UnmanagedType.LPUTF8Str)] string path, out stat_struct buf);
    
    [DllImport("libc", SetLastError = true)]
    static extern int chmod([MarshalAs(UnmanagedType.LPUTF8Str)] string path, mode_t mode);

    /// <summary>
    /// Adds a file executable permission flag to user and group.
    /// </summary>
    public static bool AddExecutePermission(string executablePath)
    {
        int result = stat64(executablePath, out var stat);
        const mode_t expected = mode_t.S_IXUSR | mode_t.S_IXGRP;
        // The method returns true only when chmod actually runs and succeeds. A failed stat, or a
        // file that already has both bits, returns false with no change. Example: permission bits
        // 0644 (420) lack both bits, so they gain 72 and become 0754 (492).
        if (result == 0 && (stat.st_mode & expected) != expected)
        {
            result = chmod(executablePath, stat.st_mode | expected);
            if (result == 0)
                return true;
        }
        return false;
    }
}
