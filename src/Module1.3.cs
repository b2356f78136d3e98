using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Permissions;
using System.Threading;
using Native;

internal partial class Module1
{
    /// <summary>
    /// Binds the Windows DecodePointer export. The attributes mark it as callable inside
    /// constrained regions without a security stack walk.
    /// </summary>
    [DllImport("KERNEL32.dll", EntryPoint="DecodePointer")]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [SuppressUnmanagedCodeSecurity]
    [SecurityCritical]
    public unsafe extern static void* DecodePointer(void* p0);

    /// <summary>
    /// Blocks allocated here are released through Module1.Free, as Com_GetMsg and FreeFrameChain
    /// do.
    /// </summary>
    [DllImport("MSVCR100.dll", EntryPoint="malloc", SetLastError=true, CallingConvention=CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static void* Malloc(uint p0);

    [DllImport("MSVCR100.dll", EntryPoint="memset", SetLastError=true, CallingConvention=CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static void* Memset(void* p0, int p1, uint p2);

    [DllImport("MSVCR100.dll", EntryPoint="pow", SetLastError=true, CallingConvention=CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    internal extern static double Pow(double p0, double p1);

    [DllImport("MSVCR100.dll", EntryPoint="memcpy", SetLastError=true, CallingConvention=CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static void* Memcpy(void* p0, void* p1, uint p2);

    [DllImport("MSVCR100.dll", EntryPoint="vfprintf", SetLastError=true, CallingConvention=CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static int Vfprintf(CFile* p0, sbyte* p1, ArgIterator p2);

    [DllImport("MSVCR100.dll", EntryPoint="fwrite", SetLastError=true, CallingConvention=CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static uint Fwrite(void* p0, uint p1, uint p2, CFile* p3);

    [DllImport("MSVCR100.dll", EntryPoint="fseek", SetLastError=true, CallingConvention=CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static int Fseek(CFile* p0, int p1, int p2);

    [DllImport("MSVCR100.dll", EntryPoint="_fstat64i32", SetLastError=true, CallingConvention=CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static int Fstat64i32(int p0, FileStatus* p1);

    /// <summary>
    /// The menu and window handles are raw native pointers. A null from GetSystemMenu is passed on
    /// as is.
    /// </summary>
    [DllImport("USER32.dll", EntryPoint="AppendMenuW", SetLastError=true, CallingConvention=CallingConvention.StdCall)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static int AppendMenuW(MenuHandle* p0, uint p1, uint p2, char* p3);

    [DllImport("USER32.dll", EntryPoint="GetSystemMenu", SetLastError=true, CallingConvention=CallingConvention.StdCall)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static MenuHandle* GetSystemMenu(WindowHandle* p0, int p1);

    [DllImport("MSVCR100.dll", EntryPoint="_CxxThrowException", SetLastError=true, CallingConvention=CallingConvention.StdCall)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static void CxxThrowException(void* p0, ThrowInfo* p1);

    [DllImport("dccmtr.dll", EntryPoint="DC_GetXYZ", SetLastError=true, CallingConvention=CallingConvention.StdCall)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static byte DC_GetXYZ(ushort p0, int* p1, int* p2, int* p3);

    [DllImport("dccmtr.dll", EntryPoint="DC_Startup", SetLastError=true, CallingConvention=CallingConvention.StdCall)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static byte DC_Startup(DcHandle* p0, ushort p1);

    /// <summary>
    /// The calibration library returns DeviceResult codes rather than throwing, so each caller has
    /// to check the result.
    /// </summary>
    [DllImport("i1d3SDK.dll", EntryPoint="i1d3MeasureXYZ", SetLastError=true, CallingConvention=CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static DeviceResult I1d3MeasureXyz(void* p0, DeviceData* p1);

    [DllImport("i1d3SDK.dll", EntryPoint="i1d3SetCalibrationFromFile", SetLastError=true, CallingConvention=CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static DeviceResult I1d3SetCalibrationFromFile(void* p0, byte* p1);

    [DllImport("i1d3SDK.dll", EntryPoint="i1d3SetMeasurementMode", SetLastError=true, CallingConvention=CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static DeviceResult I1d3SetMeasurementMode(void* p0, MeasureMode p1);

    [DllImport("i1d3SDK.dll", EntryPoint="i1d3GetDeviceHandle", SetLastError=true, CallingConvention=CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static DeviceResult I1d3GetDeviceHandle(uint p0, void** p1);

    [DllImport("i1d3SDK.dll", EntryPoint="i1d3OverrideDeviceDefaults", SetLastError=true, CallingConvention=CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static DeviceResult I1d3OverrideDeviceDefaults(uint p0, uint p1, byte* p2);

    [DllImport("MSVCR100.dll", EntryPoint="__AdjustPointer", SetLastError=true, CallingConvention=CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static void* AdjustPointer(void* p0, TypeDescriptor* p1);

    [DllImport("MSVCR100.dll", EntryPoint="_CreateFrameInfo", SetLastError=true, CallingConvention=CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static FrameInfo* CreateFrameInfo(FrameInfo* p0, void* p1);

    [DllImport("MSVCR100.dll", EntryPoint="_FindAndUnlinkFrame", SetLastError=true, CallingConvention=CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static void FindAndUnlinkFrame(FrameInfo* p0);

    [DllImport("MSVCR100.dll", EntryPoint="__FrameUnwindFilter", SetLastError=true, CallingConvention=CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe extern static int FrameUnwindFilter(FrameContext* p0);

    // Returns 1 and counts the throw in the thread data when the record is a C++ exception.
    [SecurityCritical]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    internal unsafe static int IsCxxExceptionRecord(void* m)
    {
        // A null argument returns 0 without touching the thread data.
        if (m == null)
        {
            return 0;
        }

        // The argument points to a pointer to the record, and the record is read as a run of
        // 32-bit ints.
        ExceptionHeader* record = *(ExceptionHeader**)m;
        int* fields = (int*)record;
        // Both the first field's fixed code and a value of 3 in the fifth field must match before
        // any other field is looked at.
        if (fields[0] == -529697949 && fields[4] == 3)
        {
            if (fields[5] == 26820608 || fields[7] == 0)
            {
                // The outer test also passes on a fields[5] match alone, but the throw is counted
                // only when fields[7] is zero. Otherwise the method returns 0.
                if (fields[7] == 0)
                {
                    // The counter sits at byte offset 144 of the block returned by GetPtd. Each
                    // matching call adds one to it.
                    int* processingThrow = (int*)((byte*)GetPtd() + 144);
                    *processingThrow = *processingThrow + 1;
                    return 1;
                }
            }
        }
        return 0;
    }

    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    internal static int GetAlignment()
    {
        // This is a fixed 16-byte alignment, independent of the platform.
        return 16;
    }

    [DebuggerStepThrough]
    internal static ModuleHandle GetModuleHandle()
    {
        // Tokens are resolved against this module, so a token passed to ResolveFunctionPointer
        // must come from the same module.
        return typeof(Reflection.ReflectedType).Module.ModuleHandle;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal unsafe static delegate*<void*> ResolveFunctionPointer(delegate*<void*> m)
    {
        ModuleHandle handle = GetModuleHandle();
        // The pointer value is reinterpreted as a metadata token and narrowed to int.
        RuntimeMethodHandle method = handle.ResolveMethodHandle((int)(void*)m);
        IntPtr pointer = method.GetFunctionPointer();
        return (delegate*<void*>)pointer.ToPointer();
    }

    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [HandleProcessCorruptedStateExceptions]
    [SecurityCritical]
    [SecurityPermission(SecurityAction.Assert, UnmanagedCode=true)]
    internal unsafe static void FreeFrameChain(FrameNode* m)
    {
        FrameNode* ptr = null;
        FrameNode* ptr2 = null;
        bool flag = false;
        // The constrained region keeps lock release in the finally from being skipped by thread
        // aborts or out-of-memory during JIT.
        RuntimeHelpers.PrepareConstrainedRegions();
        try
        {
            RuntimeHelpers.PrepareConstrainedRegions();
            // The empty try with work in the finally makes taking the lock and setting the flag
            // one uninterruptible step.
            try
            {
            }
            finally
            {
                Thread.BeginThreadAffinity();
                Lock(14);
                flag = true;
            }

            // The list head is at offset 4. Each node holds its payload pointer at offset 0 and
            // the next node at offset 4.
            ptr = *(FrameNode**)((byte*)m + 4);
            while (ptr != null)
            {
                // The next pointer is read before the node is freed, because the node cannot be
                // read once it is released.
                ptr2 = *(FrameNode**)((byte*)ptr + 4);
                Free(*(void**)ptr);
                Free((void*)ptr);
                ptr = ptr2;
            }
        }
        finally
        {
            // The lock is released only if it was actually taken, so a failure before Lock(14)
            // does not unlock someone else's lock.
            if (flag)
            {
                Unlock(14);
                Thread.EndThreadAffinity();
            }
        }
    }
}
