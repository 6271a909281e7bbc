/*
 * Binds a native verification library at run time and converts data across that boundary. Load
 * opens the library, then walks this class's static delegate fields by reflection and fills each
 * one from the export with the field's own name. Callers must run Load, or check EnsureLoaded,
 * before any field is used; Unload reverses it. Enc, Dec, DecFree and DecBytesFree handle strings
 * and buffers, and the Free variants return native memory through the bound QPFree, so they work
 * only while the library is loaded.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

namespace LordeVik.Native
{
    /// <summary>
    /// Loads the native verification library and binds each export to the delegate field of the
    /// same name. Strings go in as GBK bytes with a terminating zero and come out as pointers;
    /// bools are 4-byte ints, the out flags single bytes.
    /// </summary>
    internal static class QPNative
    {
        // One delegate type per export shape. B = GBK string bytes, P = out pointer.
        [UnmanagedFunctionPointer(CallingConvention.Winapi)] internal delegate bool FnB2(byte[] a, byte[] b);
        [UnmanagedFunctionPointer(CallingConvention.Winapi)] internal delegate bool FnB3(byte[] a, byte[] b, byte[] c);
        [UnmanagedFunctionPointer(CallingConvention.Winapi)] internal delegate bool FnB9(byte[] a, byte[] b, byte[] c, byte[] d, byte[] e, byte[] f, byte[] g, byte[] h, byte[] i);
        [UnmanagedFunctionPointer(CallingConvention.Winapi)] internal delegate bool FnB2IntB2(byte[] a, byte[] b, int c, byte[] d, byte[] e);
        [UnmanagedFunctionPointer(CallingConvention.Winapi)] internal delegate bool FnP(out IntPtr p);
        [UnmanagedFunctionPointer(CallingConvention.Winapi)] internal delegate bool FnBP(byte[] a, out IntPtr p);
        [UnmanagedFunctionPointer(CallingConvention.Winapi)] internal delegate bool FnB2P(byte[] a, byte[] b, out IntPtr p);
        [UnmanagedFunctionPointer(CallingConvention.Winapi)] internal delegate bool FnB3P(byte[] a, byte[] b, byte[] c, out IntPtr p);
        [UnmanagedFunctionPointer(CallingConvention.Winapi)] internal delegate bool FnB5P(byte[] a, byte[] b, byte[] c, byte[] d, byte[] e, out IntPtr p);
        [UnmanagedFunctionPointer(CallingConvention.Winapi)] internal delegate bool FnB6P(byte[] a, byte[] b, byte[] c, byte[] d, byte[] e, byte[] f, out IntPtr p);
        [UnmanagedFunctionPointer(CallingConvention.Winapi)] internal delegate bool FnB9P(byte[] a, byte[] b, byte[] c, byte[] d, byte[] e, byte[] f, byte[] g, byte[] h, byte[] i, out IntPtr p);
        [UnmanagedFunctionPointer(CallingConvention.Winapi)] internal delegate bool FnB3IntBP(byte[] a, byte[] b, byte[] c, int d, byte[] e, out IntPtr p);
        [UnmanagedFunctionPointer(CallingConvention.Winapi)] internal delegate bool FnB3BoolP(byte[] a, byte[] b, byte[] c, bool d, out IntPtr p);
        [UnmanagedFunctionPointer(CallingConvention.Winapi)] internal delegate bool FnB3PB(byte[] a, byte[] b, byte[] c, out IntPtr p, byte[] d);
        [UnmanagedFunctionPointer(CallingConvention.Winapi)] internal delegate bool FnB7IntP(byte[] a, byte[] b, byte[] c, byte[] d, byte[] e, byte[] f, byte[] g, int h, out IntPtr p);
        /// <summary>
        /// The out int comes before the two out pointers, so the native argument order must match
        /// exactly; only the position of each argument ties it to its slot, not the name.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Winapi)] internal delegate bool FnB2IntP2(byte[] a, byte[] b, out int c, out IntPtr p1, out IntPtr p2);
        [UnmanagedFunctionPointer(CallingConvention.Winapi)] internal delegate bool FnB2P7(byte[] a, byte[] b, out IntPtr p1, out IntPtr p2, out IntPtr p3, out IntPtr p4, out IntPtr p5, out IntPtr p6, out IntPtr p7);
        [UnmanagedFunctionPointer(CallingConvention.Winapi)] internal delegate bool FnKeyInfo(byte[] key, out int status, out IntPtr exp, out IntPtr sur, out int keyTime, out int keyTimeType);
        [UnmanagedFunctionPointer(CallingConvention.Winapi)] internal delegate bool FnUserInfo(byte[] user, out int status, out IntPtr exp, out IntPtr sur);
        [UnmanagedFunctionPointer(CallingConvention.Winapi)] internal delegate bool FnUnbind(byte[] userOrKey, bool userMode, out int subTime, out int remain, out IntPtr oldExp, out IntPtr newExp, out IntPtr oldSur, out IntPtr newSur);
        /// <summary>
        /// The two flags are read as single bytes rather than as 4-byte BOOLs, so the native side
        /// writes one byte each.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Winapi)] internal delegate bool FnHeartbeatConfig(out byte start, out byte autoExit, out int intervalMs);
        [UnmanagedFunctionPointer(CallingConvention.Winapi)] internal delegate bool FnVersion(out IntPtr ver, out IntPtr url, out IntPtr content, out byte force, out byte stop);
        [UnmanagedFunctionPointer(CallingConvention.Winapi)] internal delegate bool FnCloudCalc(byte[] cmd, byte[] data, int len, int sign, int mode, out IntPtr str, out IntPtr bytes, out int outLen);
        /// <summary>
        /// nuint is pointer-sized, 4 bytes in a 32-bit process and 8 in a 64-bit one, unlike the
        /// int lengths used elsewhere.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Winapi)] internal delegate bool FnCloudCmd(byte[] cmd, nuint len, out IntPtr outData, out int outLen);
        [UnmanagedFunctionPointer(CallingConvention.Winapi)] internal delegate bool FnBPInt(byte[] a, out IntPtr p, out int len);
        [UnmanagedFunctionPointer(CallingConvention.Winapi)] internal delegate bool FnInit(byte[] ip, ushort port, byte[] soft, byte[] version, int commKey);
        [UnmanagedFunctionPointer(CallingConvention.Winapi)] internal delegate bool FnBool();
        [UnmanagedFunctionPointer(CallingConvention.Winapi)] internal delegate bool FnOutInt(out int v);
        [UnmanagedFunctionPointer(CallingConvention.Winapi)] internal delegate int FnIntOutInt(int a, out int v);
        [UnmanagedFunctionPointer(CallingConvention.Winapi)] internal delegate int FnInt();
        [UnmanagedFunctionPointer(CallingConvention.Winapi)] internal delegate int FnPtrInt(IntPtr p);
        [UnmanagedFunctionPointer(CallingConvention.Winapi)] internal delegate IntPtr FnStr();
        [UnmanagedFunctionPointer(CallingConvention.Winapi)] internal delegate IntPtr FnIntStr(int a);
        [UnmanagedFunctionPointer(CallingConvention.Winapi)] internal delegate IntPtr FnBStr(byte[] a);
        [UnmanagedFunctionPointer(CallingConvention.Winapi)] internal delegate IntPtr FnB2Str(byte[] a, byte[] b);
        [UnmanagedFunctionPointer(CallingConvention.Winapi)] internal delegate IntPtr FnDoubleStr(double a);
        [UnmanagedFunctionPointer(CallingConvention.Winapi)] internal delegate void FnVoid();
        [UnmanagedFunctionPointer(CallingConvention.Winapi)] internal delegate void FnPtr(IntPtr p);
        [UnmanagedFunctionPointer(CallingConvention.Winapi)] internal delegate void FnIntB(int a, byte[] b);
        [UnmanagedFunctionPointer(CallingConvention.Winapi)] internal delegate void FnDataLen(byte[] data, int len);

        // Assigned by Load through reflection.
#pragma warning disable CS0649
        internal static FnB2P QPAgentChild, QPAgentQueryBlacklist, QPCalcVMProtectSerial;
        internal static FnB2IntP2 QPAgentReadInfo;
        internal static FnB3IntBP QPAgentCreateKey, QPAgentKeyOper;
        internal static FnB5P QPAgentGetKeyList, QPAgentFilterKey;
        internal static FnB3BoolP QPAgentRemarkGetKeyList;
        internal static FnB3PB QPAgentQueryKey;
        internal static FnB9 QPAgentAddChild;
        internal static FnB2P7 QPAgentDetailInfo;
        internal static FnB9P QPAgentSetChildinfo;
        internal static FnB3P QPAgentDelete;
        internal static FnB7IntP QPAgentQuerySalesVolume;
        internal static FnB2IntB2 QPAgentBlacklist;
        internal static FnB2 QPKeyLogin, QPUserPay, CmpTime;
        internal static FnB3 QPUserLogin, QPUserSetPass;
        internal static FnKeyInfo QPQueryKeyInfo;
        internal static FnB6P QPUserRegister;
        internal static FnUserInfo QPUserQueryInfo;
        /// <summary>
        /// These return a pointer rather than a string; callers turn it into text with Dec or
        /// DecFree.
        /// </summary>
        internal static FnIntStr QPGetLoginData, QPGetUserData, QPGetInitData, QPGetStatusC, QPGetTimeC;
        internal static FnPtrInt QPToInt;
        internal static FnUnbind QPUnBind;
        internal static FnHeartbeatConfig QPGetHearBeatConfig;
        internal static FnBool QPSendHearBeat, QPLeaveLogin, QPRefRemoteFile;
        internal static FnVoid QPLocalExpVerify;
        internal static FnP QPGetVar, QPGetBulletin;
        internal static FnBP QPGetVars;
        internal static FnOutInt QPGetPointNumber;
        internal static FnIntOutInt QPDeductPoints;
        internal static FnCloudCalc QPCloudCalc;
        internal static FnBStr QPCallRemoteJS;
        internal static FnCloudCmd QPCloudCmd;
        internal static FnBPInt QPDownRemoteFile;
        internal static FnIntB QPSetUserData;
        internal static FnInit QPInit;
        internal static FnStr QPGetLastErrorString, QPGetServerTime, QPGetMachineCode;
        internal static FnInt QPGetLastErrorCode;
        internal static FnVersion QPGetVersion;
        internal static FnDataLen QPSetMachineFeature;
        /// <summary>
        /// QPFree is the release routine that DecFree and DecBytesFree call on every non-zero
        /// buffer they are given.
        /// </summary>
        internal static FnPtr QPSetGetMachineCallBack, QPFree;
        internal static FnDoubleStr SecToDay;
        internal static FnB2Str SecToDayForTimeInterForSec;
#pragma warning restore CS0649

        /// <summary>Keeps the machine-code delegate reachable while native code holds its pointer.</summary>
        internal static QPMachineCodeCallback MachineCodeCallbackRef;

        /// <summary>
        /// Code page 936 is GBK. This initializer runs the first time the class is used, so if the
        /// runtime cannot provide that encoding, the failure appears there.
        /// </summary>
        internal static readonly Encoding Gbk = Encoding.GetEncoding(936);

        /// <summary>
        /// Any platform other than Win32NT takes the libdl path and the lib-prefixed .so file name.
        /// </summary>
        private static readonly bool IsWindows = Environment.OSVersion.Platform == PlatformID.Win32NT;
        /// <summary>
        /// The handle is kept only so that Unload can release it.
        /// </summary>
        private static IntPtr _handle;

        internal static bool IsLoaded { get; private set; }
        internal static string LoadedFrom { get; private set; }

        /// <summary>
        /// Options are read only on the first successful call, because a later call returns at once
        /// even when it names a different path.
        /// </summary>
        internal static void Load(QPLoadOptions options)
        {
            if (IsLoaded) return;
            // With no options, or with no LibraryPath, the library is taken from beside the
            // application's base directory. A relative LibraryPath is resolved against the current
            // directory by GetFullPath.
            string path = Path.GetFullPath(options?.LibraryPath ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                IsWindows ? "LordeVikNative.dll" : "libLordeVikNative.so"));
            // The file is checked first so that a missing file raises FileNotFoundException
            // carrying the full path, rather than just a zero handle from the loader.
            if (!File.Exists(path)) throw new FileNotFoundException("Native library not found: " + path, path);
            // RTLD_NOW makes dlopen resolve all of the library's symbols at load time rather than
            // on first call.
            IntPtr h = IsWindows ? LoadLibrary(path) : dlopen(path, 2 /* RTLD_NOW */);
            if (h == IntPtr.Zero) throw new DllNotFoundException("Cannot load native library: " + path);
            try
            {
                // NonPublic covers both the internal and the private static fields. Fields that
                // are not delegates, such as Gbk, the handle and the property backing fields, are
                // skipped by the next check.
                foreach (var f in typeof(QPNative).GetFields(BindingFlags.Static | BindingFlags.NonPublic))
                {
                    // MachineCodeCallbackRef is a delegate but has no export; it only holds the
                    // callback that the caller sets, so binding must skip it.
                    if (!typeof(Delegate).IsAssignableFrom(f.FieldType) || f.Name == nameof(MachineCodeCallbackRef)) continue;
                    IntPtr fp = IsWindows ? GetProcAddress(h, f.Name) : dlsym(h, f.Name);
                    // A single missing export aborts the whole load instead of leaving that one
                    // field null.
                    if (fp == IntPtr.Zero) throw new EntryPointNotFoundException("Missing export " + f.Name + " in " + path);
                    // The runtime reads the calling convention and signature for the wrapper from
                    // the attributes on the field's delegate type.
                    f.SetValue(null, Marshal.GetDelegateForFunctionPointer(fp, f.FieldType));
                }
            }
            catch
            {
                // On any failure the library handle is released and the original exception is
                // rethrown unchanged. IsLoaded, LoadedFrom and _handle stay as they were.
                Release(h);
                throw;
            }
            // The state is published only after every export has bound, and IsLoaded is set last.
            _handle = h;
            LoadedFrom = path;
            IsLoaded = true;
        }

        internal static void Unload()
        {
            // IsLoaded is cleared before the library is released, so EnsureLoaded starts refusing
            // calls before the native code goes away.
            if (!IsLoaded) return;
            IsLoaded = false;
            LoadedFrom = null;
            Release(_handle);
            _handle = IntPtr.Zero;
        }

        internal static void EnsureLoaded()
        {
            // The managed wrappers call this before touching a delegate; the tests expect this
            // exception after Unload.
            if (!IsLoaded) throw new InvalidOperationException("The native library is not loaded; call QP.Load or QP.Init first.");
        }

        private static void Release(IntPtr h)
        {
            if (IsWindows) FreeLibrary(h); else dlclose(h);
        }

        /// <summary>GBK bytes with a terminating zero; null is sent as "".</summary>
        internal static byte[] Enc(string s)
        {
            // A null string is sent the same as an empty one, as a single zero byte.
            var b = Gbk.GetBytes(s ?? "");
            // Array.Resize adds one element, which is zero by default, and that element becomes
            // the terminator; for example "ab" becomes 61 62 00.
            Array.Resize(ref b, b.Length + 1);
            return b;
        }

        /// <summary>Reads a zero-terminated GBK string; a zero pointer gives null.</summary>
        internal static string Dec(IntPtr p)
        {
            // A zero pointer gives null, not "", so callers can tell a missing result from an
            // empty one.
            if (p == IntPtr.Zero) return null;
            int n = 0;
            while (Marshal.ReadByte(p, n) != 0) n++;
            var b = new byte[n];
            Marshal.Copy(p, b, 0, n);
            return Gbk.GetString(b);
        }

        /// <summary>Dec, then releases the native string.</summary>
        internal static string DecFree(IntPtr p)
        {
            var s = Dec(p);
            // A zero pointer is not passed to QPFree.
            if (p != IntPtr.Zero) QPFree(p);
            return s;
        }

        /// <summary>Copies len bytes, then releases the native buffer; no data gives an empty array.</summary>
        internal static byte[] DecBytesFree(IntPtr p, int len)
        {
            // A zero pointer gives an empty array and nothing is freed.
            if (p == IntPtr.Zero) return Array.Empty<byte>();
            // A negative length is clamped to zero, and the buffer is still freed.
            var b = new byte[Math.Max(len, 0)];
            Marshal.Copy(p, b, 0, b.Length);
            QPFree(p);
            return b;
        }

        /// <summary>
        /// With CharSet.Unicode, the runtime binds to the wide-character LoadLibraryW.
        /// </summary>
        [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr LoadLibrary(string path);
        /// <summary>
        /// GetProcAddress exists only in an ANSI form, so the export name is marshalled as ANSI.
        /// </summary>
        [DllImport("kernel32", CharSet = CharSet.Ansi, SetLastError = true)]
        private static extern IntPtr GetProcAddress(IntPtr h, string name);
        [DllImport("kernel32")]
        private static extern bool FreeLibrary(IntPtr h);
        /// <summary>
        /// These three are used only when the process is not on Win32NT; libdl.so.2 is the glibc
        /// name of the library.
        /// </summary>
        [DllImport("libdl.so.2")]
        private static extern IntPtr dlopen(string path, int flags);
        [DllImport("libdl.so.2")]
        private static extern IntPtr dlsym(IntPtr h, string name);
        [DllImport("libdl.so.2")]
        private static extern int dlclose(IntPtr h);
    }
}
