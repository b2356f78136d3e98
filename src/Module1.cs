/*
 * Holds the module's process-wide state and its native bindings. A long run of statics is pinned
 * with FixedAddressValueType so native code can keep pointers to them. P/Invoke declarations cover
 * the C runtime, kernel32, user32 and two measurement-device libraries, dccmtr.dll and
 * i1d3SDK.dll. Three helpers work against the runtime's own machinery: IsCxxExceptionRecord
 * inspects a native exception record and bumps a counter in the CRT's per-thread block,
 * ResolveFunctionPointer turns a metadata token into a callable entry point, and FreeFrameChain
 * releases a natively allocated linked list while holding CRT lock 14.
 */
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
using b;

internal partial class Module1
{
	/// <summary>
	/// FixedAddressValueType makes the runtime keep this static value at one address for the whole
	/// process, so a native pointer taken to it stays valid after garbage collections. Every static
	/// declared below carries the same attribute for the same reason, so none of them may be turned
	/// into a plain field if native code holds its address.
	/// </summary>
	[FixedAddressValueType]
	internal static DeviceState Slot001;

	[FixedAddressValueType]
	internal static DeviceInfo Slot002;

	/// <summary>
	/// From here the statics form repeating runs of four PrecisionMode values followed by three
	/// ControlWord values, most runs preceded by a pair of doubles. The runs continue through
	/// Slot027.
	/// </summary>
	[FixedAddressValueType]
	internal static double Slot003;

	[FixedAddressValueType]
	internal static double Slot004;

	[FixedAddressValueType]
	internal static PrecisionMode Slot005;

	[FixedAddressValueType]
	internal static PrecisionMode Slot006;

	[FixedAddressValueType]
	internal static PrecisionMode Slot007;

	[FixedAddressValueType]
	internal static PrecisionMode Slot008;

	[FixedAddressValueType]
	internal static ControlWord Slot009;

	[FixedAddressValueType]
	internal static ControlWord Slot010;

	[FixedAddressValueType]
	internal static ControlWord Slot011;

	[FixedAddressValueType]
	internal static double Slot012;

	[FixedAddressValueType]
	internal static double Slot013;

	[FixedAddressValueType]
	internal static PrecisionMode Slot014;

	[FixedAddressValueType]
	internal static PrecisionMode Slot015;

	[FixedAddressValueType]
	internal static PrecisionMode Slot016;

	[FixedAddressValueType]
	internal static PrecisionMode Slot017;

	[FixedAddressValueType]
	internal static ControlWord Slot018;

	[FixedAddressValueType]
	internal static ControlWord Slot019;

	[FixedAddressValueType]
	internal static ControlWord Slot020;

	[FixedAddressValueType]
	internal static PrecisionMode Slot021;

	[FixedAddressValueType]
	internal static PrecisionMode Slot022;

	[FixedAddressValueType]
	internal static PrecisionMode Slot023;

	[FixedAddressValueType]
	internal static PrecisionMode Slot024;

	[FixedAddressValueType]
	internal static ControlWord Slot025;

	[FixedAddressValueType]
	internal static ControlWord Slot026;

	[FixedAddressValueType]
	internal static ControlWord Slot027;

	/// <summary>
	/// Four Channel, int and uint triples follow, ending at Slot039.
	/// </summary>
	[FixedAddressValueType]
	internal static Channel Slot028;

	[FixedAddressValueType]
	internal static int Slot029;

	[FixedAddressValueType]
	internal static uint Slot030;

	[FixedAddressValueType]
	internal static Channel Slot031;

	[FixedAddressValueType]
	internal static int Slot032;

	[FixedAddressValueType]
	internal static uint Slot033;

	[FixedAddressValueType]
	internal static Channel Slot034;

	[FixedAddressValueType]
	internal static int Slot035;

	[FixedAddressValueType]
	internal static uint Slot036;

	[FixedAddressValueType]
	internal static Channel Slot037;

	[FixedAddressValueType]
	internal static int Slot038;

	[FixedAddressValueType]
	internal static uint Slot039;

	[FixedAddressValueType]
	internal static Filter Slot040;

	[FixedAddressValueType]
	internal static int Slot041;

	[FixedAddressValueType]
	internal static Filter Slot042;

	[FixedAddressValueType]
	internal static uint Slot043;

	[FixedAddressValueType]
	internal static Calibration Slot044;

	[FixedAddressValueType]
	internal static Matrix Slot045;

	[FixedAddressValueType]
	internal static Vector Slot046;

	[FixedAddressValueType]
	internal static Calibration Slot047;

	[FixedAddressValueType]
	internal static Calibration Slot048;

	[FixedAddressValueType]
	internal static Spectrum Slot049;

	[FixedAddressValueType]
	internal static Header Slot050;

	[FixedAddressValueType]
	internal static Calibration Slot051;

	[FixedAddressValueType]
	internal static Calibration Slot052;

	[FixedAddressValueType]
	internal static Gain Slot053;

	[FixedAddressValueType]
	internal static Offset Slot054;

	[FixedAddressValueType]
	internal static SampleRange Slot055;

	[FixedAddressValueType]
	internal static Threshold Slot056;

	[FixedAddressValueType]
	internal static Profile Slot057;

	[FixedAddressValueType]
	internal static Report Slot058;

	[FixedAddressValueType]
	internal static int Slot059;

	[FixedAddressValueType]
	internal static uint Slot060;

	/// <summary>
	/// Three more runs of two doubles, four PrecisionMode values and three ControlWord values
	/// follow, through Slot087.
	/// </summary>
	[FixedAddressValueType]
	internal static double Slot061;

	[FixedAddressValueType]
	internal static double Slot062;

	[FixedAddressValueType]
	internal static PrecisionMode Slot063;

	[FixedAddressValueType]
	internal static PrecisionMode Slot064;

	[FixedAddressValueType]
	internal static PrecisionMode Slot065;

	[FixedAddressValueType]
	internal static PrecisionMode Slot066;

	[FixedAddressValueType]
	internal static ControlWord Slot067;

	[FixedAddressValueType]
	internal static ControlWord Slot068;

	[FixedAddressValueType]
	internal static ControlWord Slot069;

	[FixedAddressValueType]
	internal static double Slot070;

	[FixedAddressValueType]
	internal static double Slot071;

	[FixedAddressValueType]
	internal static PrecisionMode Slot072;

	[FixedAddressValueType]
	internal static PrecisionMode Slot073;

	[FixedAddressValueType]
	internal static PrecisionMode Slot074;

	[FixedAddressValueType]
	internal static PrecisionMode Slot075;

	[FixedAddressValueType]
	internal static ControlWord Slot076;

	[FixedAddressValueType]
	internal static ControlWord Slot077;

	[FixedAddressValueType]
	internal static ControlWord Slot078;

	[FixedAddressValueType]
	internal static double Slot079;

	[FixedAddressValueType]
	internal static double Slot080;

	[FixedAddressValueType]
	internal static PrecisionMode Slot081;

	[FixedAddressValueType]
	internal static PrecisionMode Slot082;

	[FixedAddressValueType]
	internal static PrecisionMode Slot083;

	[FixedAddressValueType]
	internal static PrecisionMode Slot084;

	[FixedAddressValueType]
	internal static ControlWord Slot085;

	[FixedAddressValueType]
	internal static ControlWord Slot086;

	[FixedAddressValueType]
	internal static ControlWord Slot087;

	/// <summary>
	/// The type is qualified as b.Buffer because both System and b are imported. A bare Buffer
	/// would clash with System.Buffer and fail to compile.
	/// </summary>
	[FixedAddressValueType]
	internal static b.Buffer Slot088;

	[FixedAddressValueType]
	internal static Window Slot089;

	[FixedAddressValueType]
	internal static Measurement Slot090;

	[FixedAddressValueType]
	internal static Cursor Slot091;

	/// <summary>
	/// Six Sequence and Segment pairs alternate from here to Slot103.
	/// </summary>
	[FixedAddressValueType]
	internal static Sequence Slot092;

	[FixedAddressValueType]
	internal static Segment Slot093;

	[FixedAddressValueType]
	internal static Sequence Slot094;

	[FixedAddressValueType]
	internal static Segment Slot095;

	[FixedAddressValueType]
	internal static Sequence Slot096;

	[FixedAddressValueType]
	internal static Segment Slot097;

	[FixedAddressValueType]
	internal static Sequence Slot098;

	[FixedAddressValueType]
	internal static Segment Slot099;

	[FixedAddressValueType]
	internal static Sequence Slot100;

	[FixedAddressValueType]
	internal static Segment Slot101;

	[FixedAddressValueType]
	internal static Sequence Slot102;

	[FixedAddressValueType]
	internal static Segment Slot103;

	[FixedAddressValueType]
	internal static Measurement Slot104;

	[FixedAddressValueType]
	internal static Measurement Slot105;

	[FixedAddressValueType]
	internal static Measurement Slot106;

	[FixedAddressValueType]
	internal static Measurement Slot107;

	[FixedAddressValueType]
	internal static Frame Slot108;

	[FixedAddressValueType]
	internal static Frame Slot109;

	[FixedAddressValueType]
	internal static Frame Slot110;

	[FixedAddressValueType]
	internal static uint Slot111;

	[FixedAddressValueType]
	internal static Measurement Slot112;

	[FixedAddressValueType]
	internal static Measurement Slot113;

	[FixedAddressValueType]
	internal static Measurement Slot114;

	[FixedAddressValueType]
	internal static Measurement Slot115;

	[FixedAddressValueType]
	internal static Measurement Slot116;

	[FixedAddressValueType]
	internal static Measurement Slot117;

	[FixedAddressValueType]
	internal static double Slot118;

	[FixedAddressValueType]
	internal static double Slot119;

	[FixedAddressValueType]
	internal static PrecisionMode Slot120;

	[FixedAddressValueType]
	internal static PrecisionMode Slot121;

	[FixedAddressValueType]
	internal static PrecisionMode Slot122;

	[FixedAddressValueType]
	internal static PrecisionMode Slot123;

	[FixedAddressValueType]
	internal static ControlWord Slot124;

	[FixedAddressValueType]
	internal static ControlWord Slot125;

	[FixedAddressValueType]
	internal static ControlWord Slot126;

	[FixedAddressValueType]
	internal static Tone Slot127;

	[FixedAddressValueType]
	internal static Sweep Slot128;

	[FixedAddressValueType]
	internal static PrecisionMode Slot129;

	[FixedAddressValueType]
	internal static PrecisionMode Slot130;

	[FixedAddressValueType]
	internal static PrecisionMode Slot131;

	[FixedAddressValueType]
	internal static PrecisionMode Slot132;

	[FixedAddressValueType]
	internal static ControlWord Slot133;

	[FixedAddressValueType]
	internal static ControlWord Slot134;

	[FixedAddressValueType]
	internal static ControlWord Slot135;

	[FixedAddressValueType]
	internal static double Slot136;

	[FixedAddressValueType]
	internal static double Slot137;

	[FixedAddressValueType]
	internal static PrecisionMode Slot138;

	[FixedAddressValueType]
	internal static PrecisionMode Slot139;

	[FixedAddressValueType]
	internal static PrecisionMode Slot140;

	[FixedAddressValueType]
	internal static PrecisionMode Slot141;

	[FixedAddressValueType]
	internal static ControlWord Slot142;

	[FixedAddressValueType]
	internal static ControlWord Slot143;

	[FixedAddressValueType]
	internal static ControlWord Slot144;

	[FixedAddressValueType]
	internal static Tally Slot145;

	[FixedAddressValueType]
	internal static PrecisionMode Slot146;

	[FixedAddressValueType]
	internal static PrecisionMode Slot147;

	[FixedAddressValueType]
	internal static PrecisionMode Slot148;

	[FixedAddressValueType]
	internal static PrecisionMode Slot149;

	[FixedAddressValueType]
	internal static ControlWord Slot150;

	[FixedAddressValueType]
	internal static ControlWord Slot151;

	[FixedAddressValueType]
	internal static ControlWord Slot152;

	[FixedAddressValueType]
	internal static PrecisionMode Slot153;

	[FixedAddressValueType]
	internal static PrecisionMode Slot154;

	[FixedAddressValueType]
	internal static PrecisionMode Slot155;

	[FixedAddressValueType]
	internal static PrecisionMode Slot156;

	[FixedAddressValueType]
	internal static ControlWord Slot157;

	[FixedAddressValueType]
	internal static ControlWord Slot158;

	[FixedAddressValueType]
	internal static ControlWord Slot159;

	[FixedAddressValueType]
	internal static int Slot160;

	[FixedAddressValueType]
	internal static PrecisionMode Slot161;

	[FixedAddressValueType]
	internal static PrecisionMode Slot162;

	[FixedAddressValueType]
	internal static PrecisionMode Slot163;

	[FixedAddressValueType]
	internal static PrecisionMode Slot164;

	[FixedAddressValueType]
	internal static ControlWord Slot165;

	[FixedAddressValueType]
	internal static ControlWord Slot166;

	[FixedAddressValueType]
	internal static ControlWord Slot167;

	[FixedAddressValueType]
	internal static int Slot168;

	[FixedAddressValueType]
	internal static double Slot169;

	[FixedAddressValueType]
	internal static PrecisionMode Slot170;

	/// <summary>
	/// One of four statics of the nested LifetimeStatus type; the others are Slot180, Slot182 and
	/// Slot183.
	/// </summary>
	[FixedAddressValueType]
	internal static Reflection.LifetimeState.LifetimeStatus Slot171;

	[FixedAddressValueType]
	internal static double Slot172;

	[FixedAddressValueType]
	internal static PrecisionMode Slot173;

	[FixedAddressValueType]
	internal static PrecisionMode Slot174;

	[FixedAddressValueType]
	internal static bool Slot175;

	[FixedAddressValueType]
	internal static ControlWord Slot176;

	[FixedAddressValueType]
	internal static ControlWord Slot177;

	[FixedAddressValueType]
	internal static PrecisionMode Slot178;

	[FixedAddressValueType]
	internal static ControlWord Slot179;

	[FixedAddressValueType]
	internal static Reflection.LifetimeState.LifetimeStatus Slot180;

	[FixedAddressValueType]
	internal static int Slot181;

	[FixedAddressValueType]
	internal static Reflection.LifetimeState.LifetimeStatus Slot182;

	[FixedAddressValueType]
	internal static Reflection.LifetimeState.LifetimeStatus Slot183;

	[FixedAddressValueType]
	internal static uint Slot184;

	/// <summary>
	/// Holds the address of a slot that contains a parameterless function pointer, not the function
	/// pointer itself, so reading the target takes two dereferences. Slot191 has the same type.
	/// </summary>
	[FixedAddressValueType]
	internal static unsafe delegate*<void>* Slot185;

	[FixedAddressValueType]
	internal static PrecisionMode Slot186;

	[FixedAddressValueType]
	internal static PrecisionMode Slot187;

	[FixedAddressValueType]
	internal static PrecisionMode Slot188;

	[FixedAddressValueType]
	internal static ControlWord Slot189;

	[FixedAddressValueType]
	internal static ControlWord Slot190;

	[FixedAddressValueType]
	internal static unsafe delegate*<void>* Slot191;

	[FixedAddressValueType]
	internal static PrecisionMode Slot192;

	[FixedAddressValueType]
	internal static ControlWord Slot193;

	/// <summary>
	/// Untyped native pointer. Its pointee's size and lifetime are not tracked by the runtime.
	/// </summary>
	[FixedAddressValueType]
	internal static unsafe void* Slot194;

	[FixedAddressValueType]
	internal static int Slot195;

	[FixedAddressValueType]
	internal static PrecisionMode Slot196;

	[FixedAddressValueType]
	internal static PrecisionMode Slot197;

	[FixedAddressValueType]
	internal static PrecisionMode Slot198;

	[FixedAddressValueType]
	internal static ControlWord Slot199;

	[FixedAddressValueType]
	internal static ControlWord Slot200;

	[FixedAddressValueType]
	internal static PrecisionMode Slot201;

	[FixedAddressValueType]
	internal static ControlWord Slot202;

	/// <summary>
	/// Three groups with the suffixes A, B and C each declare four PrecisionMode values and three
	/// ControlWord masks in the same interleaved order: modes Two, Zero and Three, then the first
	/// and third masks, then mode One, then the second mask.
	/// </summary>
	[FixedAddressValueType]
	internal static PrecisionMode ModeTwoA;

	[FixedAddressValueType]
	internal static PrecisionMode ModeZeroA;

	[FixedAddressValueType]
	internal static PrecisionMode ModeThreeA;

	[FixedAddressValueType]
	internal static ControlWord MaskA;

	[FixedAddressValueType]
	internal static ControlWord MaskC;

	[FixedAddressValueType]
	internal static PrecisionMode ModeOneA;

	[FixedAddressValueType]
	internal static ControlWord MaskB;

	[FixedAddressValueType]
	internal static PrecisionMode ModeTwoB;

	[FixedAddressValueType]
	internal static PrecisionMode ModeZeroB;

	[FixedAddressValueType]
	internal static PrecisionMode ModeThreeB;

	[FixedAddressValueType]
	internal static ControlWord MaskD;

	[FixedAddressValueType]
	internal static ControlWord MaskF;

	[FixedAddressValueType]
	internal static PrecisionMode ModeOneB;

	[FixedAddressValueType]
	internal static ControlWord MaskE;

	/// <summary>
	/// Same node type that FreeFrameChain walks. Because it is pinned, its address can serve as
	/// that method's head pointer without being moved by the collector.
	/// </summary>
	[FixedAddressValueType]
	internal static FrameNode Slot217;

	[FixedAddressValueType]
	internal static PrecisionMode ModeTwoC;

	[FixedAddressValueType]
	internal static PrecisionMode ModeZeroC;

	[FixedAddressValueType]
	internal static PrecisionMode ModeThreeC;

	[FixedAddressValueType]
	internal static ControlWord MaskG;

	[FixedAddressValueType]
	internal static ControlWord MaskI;

	[FixedAddressValueType]
	internal static PrecisionMode ModeOneC;

	[FixedAddressValueType]
	internal static ControlWord MaskH;

	/// <summary>
	/// DecodePointer reverses EncodePointer, declared below. The encoding is specific to the
	/// process, so a value must be decoded in the same process before it is used. _encoded_null
	/// gives the encoded form of null, which can be compared against without decoding.
	/// </summary>
	[SuppressUnmanagedCodeSecurity]
	[SecurityCritical]
	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	[DllImport("KERNEL32.dll", CallingConvention = CallingConvention.StdCall, EntryPoint = "DecodePointer", ExactSpelling = false, PreserveSig = true, SetLastError = false)]
	public unsafe static extern void* DecodePointer(void* _);

	[DllImport("MSVCR100.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "_encoded_null", ExactSpelling = false, PreserveSig = true, SetLastError = false)]
	[SecurityCritical]
	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern void* _encoded_null();

	[DllImport("KERNEL32.dll", CallingConvention = CallingConvention.StdCall, EntryPoint = "EncodePointer", ExactSpelling = false, PreserveSig = true, SetLastError = false)]
	[SecurityCritical]
	[SuppressUnmanagedCodeSecurity]
	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	public unsafe static extern void* EncodePointer(void* _);

	/// <summary>
	/// Returns the C runtime's per-thread data block. IsCxxExceptionRecord writes into it at byte
	/// 144.
	/// </summary>
	[DllImport("MSVCR100.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "_getptd", ExactSpelling = false, PreserveSig = true, SetLastError = false)]
	[SuppressUnmanagedCodeSecurity]
	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	public unsafe static extern ThreadData* GetPtd();

	/// <summary>
	/// _lock and _unlock take and release the C runtime's numbered internal locks. Each Lock must
	/// be matched by an Unlock with the same number on the same OS thread. This is why
	/// FreeFrameChain brackets them with BeginThreadAffinity and EndThreadAffinity.
	/// </summary>
	[DllImport("MSVCR100.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "_unlock", ExactSpelling = false, PreserveSig = true, SetLastError = false)]
	[SecurityCritical]
	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	[SuppressUnmanagedCodeSecurity]
	public static extern void Unlock(int _);

	[SuppressUnmanagedCodeSecurity]
	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	[SecurityCritical]
	[DllImport("MSVCR100.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "_lock", ExactSpelling = false, PreserveSig = true, SetLastError = false)]
	public static extern void Lock(int _);

	/// <summary>
	/// These are the C runtime heap functions. Memory from calloc, Malloc and realloc must be
	/// released with Free from this same MSVCR100.dll, not with Marshal.FreeHGlobal, because the
	/// two use different heaps. All sizes are 32-bit uint.
	/// </summary>
	[DllImport("MSVCR100.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl, EntryPoint = "calloc", ExactSpelling = false, PreserveSig = true)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern void* calloc(uint _, uint __);

	[DllImport("MSVCR100.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl, EntryPoint = "free", ExactSpelling = false, PreserveSig = true)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern void Free(void* _);

	[SuppressUnmanagedCodeSecurity]
	[DllImport("MSVCR100.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl, EntryPoint = "malloc", ExactSpelling = false, PreserveSig = true)]
	internal unsafe static extern void* Malloc(uint _);

	[SuppressUnmanagedCodeSecurity]
	[DllImport("MSVCR100.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl, EntryPoint = "memset", ExactSpelling = false, PreserveSig = true)]
	internal unsafe static extern void* Memset(void* _, int __, uint ___);

	/// <summary>
	/// SetLastError=true makes the marshaller save the thread's last Win32 error after each call.
	/// The C math functions report domain and range errors through errno instead, which this does
	/// not capture.
	/// </summary>
	[DllImport("MSVCR100.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl, EntryPoint = "sqrt", ExactSpelling = false, PreserveSig = true)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern double sqrt(double _);

	[SuppressUnmanagedCodeSecurity]
	[DllImport("MSVCR100.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl, EntryPoint = "pow", ExactSpelling = false, PreserveSig = true)]
	internal static extern double Pow(double _, double __);

	[DllImport("MSVCR100.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl, EntryPoint = "log", ExactSpelling = false, PreserveSig = true)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern double log(double _);

	/// <summary>
	/// Byte strings here are null-terminated sbyte pointers. For strcpy and Strcat, the destination
	/// must have room for the full result plus its terminating zero, because neither function
	/// checks sizes.
	/// </summary>
	[DllImport("MSVCR100.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl, EntryPoint = "strcpy", ExactSpelling = false, PreserveSig = true)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern sbyte* strcpy(sbyte* _, sbyte* __);

	[SuppressUnmanagedCodeSecurity]
	[DllImport("MSVCR100.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl, EntryPoint = "strlen", ExactSpelling = false, PreserveSig = true)]
	internal unsafe static extern uint strlen(sbyte* _);

	[DllImport("MSVCR100.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl, EntryPoint = "strcmp", ExactSpelling = false, PreserveSig = true)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern int strcmp(sbyte* _, sbyte* __);

	[SuppressUnmanagedCodeSecurity]
	[DllImport("MSVCR100.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl, EntryPoint = "memcpy", ExactSpelling = false, PreserveSig = true)]
	internal unsafe static extern void* Memcpy(void* _, void* __, uint ___);

	/// <summary>
	/// The argument must be an unsigned char value or EOF. A negative sbyte widened to int, for
	/// example -10, is outside the range C defines for isprint.
	/// </summary>
	[DllImport("MSVCR100.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl, EntryPoint = "isprint", ExactSpelling = false, PreserveSig = true)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern int isprint(int _);

	/// <summary>
	/// Memmove gives a correct result when source and destination overlap; Memcpy does not promise
	/// that.
	/// </summary>
	[SuppressUnmanagedCodeSecurity]
	[DllImport("MSVCR100.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl, EntryPoint = "memmove", ExactSpelling = false, PreserveSig = true)]
	internal unsafe static extern void* Memmove(void* _, void* __, uint ___);

	/// <summary>
	/// Returns null when the file cannot be opened. A non-null result must eventually go to Fclose,
	/// which also flushes buffered writes.
	/// </summary>
	[DllImport("MSVCR100.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl, EntryPoint = "fopen", ExactSpelling = false, PreserveSig = true)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern CFile* fopen(sbyte* _, sbyte* __);

	[SuppressUnmanagedCodeSecurity]
	[DllImport("MSVCR100.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl, EntryPoint = "strcat", ExactSpelling = false, PreserveSig = true)]
	internal unsafe static extern sbyte* Strcat(sbyte* _, sbyte* __);

	/// <summary>
	/// Returns the low-level descriptor behind a CFile*. That descriptor is the form Fstat64i32
	/// expects.
	/// </summary>
	[DllImport("MSVCR100.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl, EntryPoint = "_fileno", ExactSpelling = false, PreserveSig = true)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern int _fileno(CFile* _);

	[DllImport("MSVCR100.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl, EntryPoint = "fclose", ExactSpelling = false, PreserveSig = true)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern int Fclose(CFile* _);

	[SuppressUnmanagedCodeSecurity]
	[DllImport("MSVCR100.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl, EntryPoint = "fflush", ExactSpelling = false, PreserveSig = true)]
	internal unsafe static extern int fflush(CFile* _);

	/// <summary>
	/// The format string and the supplied arguments must agree under printf rules. A specifier with
	/// no matching argument reads whatever lies on the stack.
	/// </summary>
	[SuppressUnmanagedCodeSecurity]
	[DllImport("MSVCR100.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl, EntryPoint = "vfprintf", ExactSpelling = false, PreserveSig = true)]
	internal unsafe static extern int Vfprintf(CFile* _, sbyte* __, ArgIterator ___);

	/// <summary>
	/// Fwrite and fread return the number of whole items transferred, not bytes. Writing 3 items of
	/// 8 bytes returns 3 on full success, and a short count means an error or end of file.
	/// </summary>
	[DllImport("MSVCR100.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl, EntryPoint = "fwrite", ExactSpelling = false, PreserveSig = true)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern uint Fwrite(void* _, uint __, uint ___, CFile* ____);

	[DllImport("MSVCR100.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl, EntryPoint = "fread", ExactSpelling = false, PreserveSig = true)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern uint fread(void* _, uint __, uint ___, CFile* ____);

	/// <summary>
	/// The offset is a 32-bit int, so positions beyond 2 GiB cannot be reached through this call.
	/// The third argument is the origin (0 start, 1 current, 2 end), and the return value is 0 on
	/// success.
	/// </summary>
	[SuppressUnmanagedCodeSecurity]
	[DllImport("MSVCR100.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl, EntryPoint = "fseek", ExactSpelling = false, PreserveSig = true)]
	internal unsafe static extern int Fseek(CFile* _, int __, int ___);

	/// <summary>
	/// On failure realloc returns null and leaves the old block allocated. Overwriting the only
	/// pointer with the result would then lose that block.
	/// </summary>
	[DllImport("MSVCR100.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl, EntryPoint = "realloc", ExactSpelling = false, PreserveSig = true)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern void* realloc(void* _, uint __);

	/// <summary>
	/// sin and cos take radians, so sin(3.14159...) is close to 0, not sin of 180 degrees.
	/// </summary>
	[DllImport("MSVCR100.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl, EntryPoint = "sin", ExactSpelling = false, PreserveSig = true)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern double sin(double _);

	[SuppressUnmanagedCodeSecurity]
	[DllImport("MSVCR100.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl, EntryPoint = "floor", ExactSpelling = false, PreserveSig = true)]
	internal static extern double floor(double _);

	[DllImport("MSVCR100.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl, EntryPoint = "fabs", ExactSpelling = false, PreserveSig = true)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern double fabs(double _);

	[DllImport("MSVCR100.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl, EntryPoint = "exp", ExactSpelling = false, PreserveSig = true)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern double exp(double _);

	[SuppressUnmanagedCodeSecurity]
	[DllImport("MSVCR100.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl, EntryPoint = "cos", ExactSpelling = false, PreserveSig = true)]
	internal static extern double cos(double _);

	/// <summary>
	/// The first argument is y and the second is x. The result lies between -π and π, so Atan2(1,
	/// -1) gives about 2.356 rather than -0.785.
	/// </summary>
	[SuppressUnmanagedCodeSecurity]
	[DllImport("MSVCR100.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl, EntryPoint = "atan2", ExactSpelling = false, PreserveSig = true)]
	internal static extern double Atan2(double _, double __);

	/// <summary>
	/// Fills a FileStatus for a descriptor obtained from _fileno and returns 0 on success or -1 on
	/// failure. FileStatus must match the runtime's structure layout byte for byte.
	/// </summary>
	[DllImport("MSVCR100.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl, EntryPoint = "_fstat64i32", ExactSpelling = false, PreserveSig = true)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern int Fstat64i32(int _, FileStatus* __);

	[SuppressUnmanagedCodeSecurity]
	[DllImport("MSVCR100.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl, EntryPoint = "log10", ExactSpelling = false, PreserveSig = true)]
	internal static extern double log10(double _);

	/// <summary>
	/// Blocks the calling OS thread for the given number of milliseconds.
	/// </summary>
	[DllImport("KERNEL32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall, EntryPoint = "Sleep", ExactSpelling = false, PreserveSig = true)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern void Sleep(uint _);

	/// <summary>
	/// AppendMenuW takes a UTF-16 string, with the flags as its second argument and the item id as
	/// its third. It returns nonzero on success. GetSystemMenu with a zero second argument returns
	/// the window's menu for modification; a nonzero second argument resets it to the default.
	/// </summary>
	[SuppressUnmanagedCodeSecurity]
	[DllImport("USER32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall, EntryPoint = "AppendMenuW", ExactSpelling = false, PreserveSig = true)]
	internal unsafe static extern int AppendMenuW(MenuHandle* _, uint __, uint ___, char* ____);

	[DllImport("USER32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall, EntryPoint = "GetSystemMenu", ExactSpelling = false, PreserveSig = true)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern MenuHandle* GetSystemMenu(WindowHandle* _, int __);

	/// <summary>
	/// abs of int.MinValue has no positive int result and overflows.
	/// </summary>
	[DllImport("MSVCR100.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl, EntryPoint = "abs", ExactSpelling = false, PreserveSig = true)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern int abs(int _);

	/// <summary>
	/// _time64 returns seconds since the Unix epoch and also stores them through the pointer when
	/// the pointer is not null. _difftime64(end, start) returns end minus start, so
	/// _difftime64(110, 100) gives 10.0.
	/// </summary>
	[DllImport("MSVCR100.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl, EntryPoint = "_time64", ExactSpelling = false, PreserveSig = true)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern long _time64(long* _);

	[DllImport("MSVCR100.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl, EntryPoint = "_difftime64", ExactSpelling = false, PreserveSig = true)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern double _difftime64(long _, long __);

	/// <summary>
	/// Raises a native C++ exception from an object pointer and its ThrowInfo. Unlike most imports
	/// here, it is declared StdCall, and it does not return to the caller.
	/// </summary>
	[SuppressUnmanagedCodeSecurity]
	[DllImport("MSVCR100.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall, EntryPoint = "_CxxThrowException", ExactSpelling = false, PreserveSig = true)]
	internal unsafe static extern void CxxThrowException(void* _, ThrowInfo* __);

	[DllImport("MSVCR100.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl, EntryPoint = "memcmp", ExactSpelling = false, PreserveSig = true)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern int memcmp(void* _, void* __, uint ___);

	/// <summary>
	/// The dccmtr.dll functions return a byte status. DC_GetXYZ writes three ints through its
	/// pointer arguments, so each pointer must address writable memory, and DC_Startup writes
	/// through its DcHandle pointer.
	/// </summary>
	[SuppressUnmanagedCodeSecurity]
	[DllImport("dccmtr.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall, EntryPoint = "DC_GetXYZ", ExactSpelling = false, PreserveSig = true)]
	internal unsafe static extern byte DC_GetXYZ(ushort _, int* __, int* ___, int* ____);

	[SuppressUnmanagedCodeSecurity]
	[DllImport("dccmtr.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall, EntryPoint = "DC_Shutdown", ExactSpelling = false, PreserveSig = true)]
	internal static extern void DC_Shutdown();

	[DllImport("dccmtr.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall, EntryPoint = "DC_UseCalibration", ExactSpelling = false, PreserveSig = true)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern byte DC_UseCalibration(uint _);

	[SuppressUnmanagedCodeSecurity]
	[DllImport("dccmtr.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall, EntryPoint = "DC_Authorize", ExactSpelling = false, PreserveSig = true)]
	internal unsafe static extern byte DC_Authorize(sbyte* _, int __);

	[DllImport("dccmtr.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall, EntryPoint = "DC_Startup", ExactSpelling = false, PreserveSig = true)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern byte DC_Startup(DcHandle* _, ushort __);

	/// <summary>
	/// The i1d3SDK.dll functions return DeviceResult. I1d3GetDeviceHandle writes a handle through
	/// its void** argument, and that handle is the first argument to the open, close, mode,
	/// calibration and measure calls. Initialize and Destroy take no handle and act on the library
	/// as a whole.
	/// </summary>
	[SuppressUnmanagedCodeSecurity]
	[DllImport("i1d3SDK.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl, EntryPoint = "i1d3MeasureXYZ", ExactSpelling = false, PreserveSig = true)]
	internal unsafe static extern DeviceResult I1d3MeasureXyz(void* _, DeviceData* __);

	[DllImport("i1d3SDK.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl, EntryPoint = "i1d3Destroy", ExactSpelling = false, PreserveSig = true)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern DeviceResult i1d3Destroy();

	[SuppressUnmanagedCodeSecurity]
	[DllImport("i1d3SDK.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl, EntryPoint = "i1d3DeviceClose", ExactSpelling = false, PreserveSig = true)]
	internal unsafe static extern DeviceResult i1d3DeviceClose(void* _);

	[DllImport("i1d3SDK.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl, EntryPoint = "i1d3SetCalibrationFromFile", ExactSpelling = false, PreserveSig = true)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern DeviceResult I1d3SetCalibrationFromFile(void* _, byte* __);

	[SuppressUnmanagedCodeSecurity]
	[DllImport("i1d3SDK.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl, EntryPoint = "i1d3SetMeasurementMode", ExactSpelling = false, PreserveSig = true)]
	internal unsafe static extern DeviceResult I1d3SetMeasurementMode(void* _, MeasureMode __);

	[SuppressUnmanagedCodeSecurity]
	[DllImport("i1d3SDK.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl, EntryPoint = "i1d3DeviceOpen", ExactSpelling = false, PreserveSig = true)]
	internal unsafe static extern DeviceResult i1d3DeviceOpen(void* _);

	[DllImport("i1d3SDK.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl, EntryPoint = "i1d3GetDeviceHandle", ExactSpelling = false, PreserveSig = true)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern DeviceResult I1d3GetDeviceHandle(uint _, void** __);

	[SuppressUnmanagedCodeSecurity]
	[DllImport("i1d3SDK.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl, EntryPoint = "i1d3OverrideDeviceDefaults", ExactSpelling = false, PreserveSig = true)]
	internal unsafe static extern DeviceResult I1d3OverrideDeviceDefaults(uint _, uint __, byte* ___);

	[DllImport("i1d3SDK.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl, EntryPoint = "i1d3Initialize", ExactSpelling = false, PreserveSig = true)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern DeviceResult i1d3Initialize();

	/// <summary>
	/// These are C runtime exception-support entry points. Those whose EntryPoint starts with '?'
	/// are bound by their decorated C++ names, so the strings must match the DLL's exports exactly.
	/// </summary>
	[DllImport("MSVCR100.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl, EntryPoint = "__AdjustPointer", ExactSpelling = false, PreserveSig = true)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern void* AdjustPointer(void* _, TypeDescriptor* __);

	[SuppressUnmanagedCodeSecurity]
	[DllImport("MSVCR100.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl, EntryPoint = "?_inconsistency@@YAXXZ", ExactSpelling = false, PreserveSig = true)]
	internal static extern void Inconsistency();

	[DllImport("MSVCR100.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl, EntryPoint = "_IsExceptionObjectToBeDestroyed", ExactSpelling = false, PreserveSig = true)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern int _IsExceptionObjectToBeDestroyed(void* _);

	/// <summary>
	/// std::terminate ends the process and does not return to the caller.
	/// </summary>
	[SuppressUnmanagedCodeSecurity]
	[DllImport("MSVCR100.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl, EntryPoint = "?terminate@@YAXXZ", ExactSpelling = false, PreserveSig = true)]
	internal static extern void Terminate();

	[SuppressUnmanagedCodeSecurity]
	[DllImport("MSVCR100.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl, EntryPoint = "?_ValidateRead@@YAHPBXI@Z", ExactSpelling = false, PreserveSig = true)]
	internal unsafe static extern int ValidateRead(void* _, uint __);

	[DllImport("MSVCR100.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl, EntryPoint = "_CreateFrameInfo", ExactSpelling = false, PreserveSig = true)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern FrameInfo* CreateFrameInfo(FrameInfo* _, void* __);

	[SuppressUnmanagedCodeSecurity]
	[DllImport("MSVCR100.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl, EntryPoint = "?_ValidateWrite@@YAHPAXI@Z", ExactSpelling = false, PreserveSig = true)]
	internal unsafe static extern int ValidateWrite(void* _, uint __);

	[SuppressUnmanagedCodeSecurity]
	[DllImport("MSVCR100.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl, EntryPoint = "_FindAndUnlinkFrame", ExactSpelling = false, PreserveSig = true)]
	internal unsafe static extern void FindAndUnlinkFrame(FrameInfo* _);

	[DllImport("MSVCR100.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl, EntryPoint = "__FrameUnwindFilter", ExactSpelling = false, PreserveSig = true)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern int FrameUnwindFilter(FrameContext* _);

	// Returns 1 and counts the throw in the thread data when the record is a C++ exception.
	[SecurityCritical]
	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	internal unsafe static int IsCxxExceptionRecord(void* m)
	{
		// A null m returns 0 before any dereference. A non-null m must point at a valid record
		// pointer, because it is dereferenced twice below.
		if (m == null)
		{
			return 0;
		}

		// m is a pointer to the record pointer, so one dereference reaches the record. The record
		// is then read as ints, so each index below is a 4-byte step; fields[7] sits at byte 28.
		ExceptionHeader* record = *(ExceptionHeader**)m;
		int* fields = (int*)record;
		// The record qualifies only if the first int holds a fixed code and the fifth int is 3.
		// Any other record returns 0.
		if (fields[0] == -529697949 && fields[4] == 3)
		{
			// The fields[5] comparison never changes the result on its own. If fields[7] is
			// nonzero, this test can pass only through fields[5], and the inner test then fails.
			// For example, a matching fields[5] with fields[7] = 8 returns 0.
			if (fields[5] == 26820608 || fields[7] == 0)
			{
				if (fields[7] == 0)
				{
					// Increments an int at byte 144 of the current thread's CRT data block. This
					// method only ever adds to that counter, once per qualifying record.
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
		// Returns the constant 16 on every call, with no platform or type input.
		return 16;
	}

	[DebuggerStepThrough]
	internal static ModuleHandle GetModuleHandle()
	{
		// Resolves through the module that defines Reflection.ReflectedType. Any token given to
		// ResolveFunctionPointer must therefore belong to that module.
		return typeof(Reflection.ReflectedType).Module.ModuleHandle;
	}

	[DebuggerStepThrough]
	[SecurityCritical]
	internal unsafe static delegate*<void*> ResolveFunctionPointer(delegate*<void*> m)
	{
		// The incoming pointer is never called. Its value is read as a method metadata token,
		// resolved in that module, and the method's native entry point is returned in its place.
		ModuleHandle handle = GetModuleHandle();
		// The (int) cast keeps the low 32 bits, which is the width of a metadata token. A token
		// that names no method in this module makes ResolveMethodHandle throw.
		RuntimeMethodHandle method = handle.ResolveMethodHandle((int)(void*)m);
		// The address returned may be a stub that compiles the method on its first call. It is
		// still valid to call through.
		IntPtr pointer = method.GetFunctionPointer();
		return (delegate*<void*>)pointer.ToPointer();
	}

	/// <summary>
	/// Frees every node after the head m in a singly linked list. Each node holds its link at byte
	/// 4 and, in its first pointer field, a separately allocated block that it owns. m itself stays
	/// allocated. The walk runs under CRT lock 14, so other code taking that lock never sees the
	/// list half freed.
	/// </summary>
	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	[HandleProcessCorruptedStateExceptions]
	[SecurityCritical]
	[SecurityPermission(SecurityAction.Assert, UnmanagedCode=true)]
	internal unsafe static void FreeFrameChain(FrameNode* m)
	{
		FrameNode* ptr = null;
		FrameNode* ptr2 = null;
		// Records whether the lock was actually taken, so the outer finally releases only what was
		// acquired.
		bool flag = false;
		// Marks the following try as a constrained region. Its finally blocks are prepared ahead
		// of time, so they still run under a thread abort or low memory.
		RuntimeHelpers.PrepareConstrainedRegions();
		try
		{
			RuntimeHelpers.PrepareConstrainedRegions();
			// The try is empty and the work is in the finally because a finally body is not cut
			// short by Thread.Abort. Lock(14) and flag = true therefore happen together; an abort
			// cannot land between them and leave the lock held with flag still false.
			try
			{
			}
			finally
			{
				// CRT locks are owned by the OS thread. BeginThreadAffinity stops the host from
				// moving this managed thread to another OS thread before EndThreadAffinity, which
				// would otherwise make Unlock run on a thread that does not own the lock.
				Thread.BeginThreadAffinity();
				Lock(14);
				flag = true;
			}

			// The walk starts at the head's link at byte 4. If that link is null, the loop frees
			// nothing.
			ptr = *(FrameNode**)((byte*)m + 4);
			while (ptr != null)
			{
				// The next link is read before anything is freed, because the node's memory is
				// invalid once Free has run.
				ptr2 = *(FrameNode**)((byte*)ptr + 4);
				// The owned block is freed before its node, since its pointer lives inside the
				// node. Free on a null block does nothing in C, so a node with no owned block is
				// still handled.
				Free(*(void**)ptr);
				Free((void*)ptr);
				// For a chain m, A, B, null, the loop runs twice. It makes four Free calls: A's
				// block, A, B's block, B.
				ptr = ptr2;
			}
		}
		finally
		{
			// The lock is released and thread affinity ended in the reverse order of taking them,
			// and only when flag shows the lock was acquired.
			if (flag)
			{
				Unlock(14);
				Thread.EndThreadAffinity();
			}
		}
	}
}
