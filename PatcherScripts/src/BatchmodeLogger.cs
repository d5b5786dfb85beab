using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Mono.Unix;
using UnityEngine;

public class BatchmodeLogger
{
    [Flags]
    enum DlOpenFlags
    {
        RTLD_LAZY = 0x1,
        RTLD_NOW = 0x2,
        RTLD_LOCAL = 0x4,
        RTLD_GLOBAL = 0x8,
        RTLD_NOLOAD = 0x10,
        RTLD_NODELETE = 0x80,
        RTLD_FIRST = 0x100,
    }

#if UNITY_EDITOR || AAP_MAC
    [DllImport("__Internal", EntryPoint = "dlopen")]
    static extern IntPtr dlopen([MarshalAs(UnmanagedType.LPUTF8Str)] string path, DlOpenFlags mode);

    [DllImport("__Internal", EntryPoint = "dlsym")]
    static extern IntPtr dlsym(IntPtr handle, [MarshalAs(UnmanagedType.LPUTF8Str)] string symbol);

    [DllImport("__Internal")]
    public static extern IntPtr dlerror();
#else
    static IntPtr dlopen(string path, DlOpenFlags mode) => IntPtr.Zero;

    static IntPtr dlsym(IntPtr handle, string symbol) => IntPtr.Zero;

    public static IntPtr dlerror() => IntPtr.Zero;
#endif

    TextWriter m_StdOutWriter;
    bool m_StdoutFailed;

    public void Log(string message, params string[] formatArguments)
    {
        var logString = new LogString(message, formatArguments?.ToList());
        Log(logString.FormatWithoutColor(logString));
    }

    public void Log(string message)
    {
        if (m_StdoutFailed)
        {
            Console.WriteLine(message);
            return;
        }

        if (m_StdOutWriter == null)
        {
            try
            {
                m_StdOutWriter = TextWriter.Synchronized(new StreamWriter(GetStdOutStream(), new UTF8Encoding(false))
                {
                    AutoFlush = true
                });
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                m_StdoutFailed = true;
                Console.WriteLine(message);
                return;
            }
        }

        m_StdOutWriter.WriteLine(message);
        Console.WriteLine(message);
    }

    static Stream GetStdOutStream()
    {
        var executableHandle = dlopen(null, DlOpenFlags.RTLD_LAZY | DlOpenFlags.RTLD_LOCAL | DlOpenFlags.RTLD_NOLOAD);
        if (executableHandle == IntPtr.Zero)
        {
            var ptr = dlerror();
            throw new Exception("Failed to get the handle to the executable: " + Marshal.PtrToStringUTF8(ptr));
        }

        var stdOutHandle = dlsym(executableHandle, "g_StdoutFd");
        if (stdOutHandle == IntPtr.Zero)
        {
            var ptr = dlerror();
            throw new Exception("Failed to get the handle to stdout: " + Marshal.PtrToStringUTF8(ptr));
        }

        var stdOutFd = Marshal.ReadInt32(stdOutHandle);
        return new UnixStream(stdOutFd, false);
    }
}
