using System;
using System.Runtime.InteropServices;

namespace Native
{
    // ############################################################################################
    // Value types and enums of the native side. Most are handles or records whose contents this
    // program never reads: only their addresses are passed, so they are empty.
    // ############################################################################################

    /// <summary>
    /// Rounding modes, numbered as the floating-point control word's rounding bits.
    /// </summary>
    public enum PrecisionMode
    {
        ToNearest = 0,
        TowardNegativeInfinity = 1,
        TowardInfinity = 2,
        TowardZero = 3
    }

    [Flags]
    public enum ControlWord
    {
        Flag0001 = 0x0001,
        Flag0010 = 0x0010,
        Flag0100 = 0x0100
    }

    /// <summary>
    /// Result of an i1d3SDK.dll call; anything but Success is an error code.
    /// </summary>
    public enum DeviceResult
    {
        Success = 0
    }

    public enum MeasureMode
    {
    }

    /// <summary>
    /// One i1d3SDK.dll measurement: X, Y and Z in cd/m2.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct DeviceData
    {
        public double X;
        public double Y;
        public double Z;
    }

    /// <summary>
    /// A sampled table: the count, the first and last wavelength, the scale, then the samples.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct Measurement
    {
        public int Count;
        public double First;
        public double Last;
        public double Scale;
        public fixed double Samples[531];
    }

    public struct DeviceState { }
    public struct DeviceInfo { }
    public struct Channel { }
    public struct Filter { }
    public struct Calibration { }
    public struct Matrix { }
    public struct Vector { }
    public struct Spectrum { }
    public struct Header { }
    public struct Gain { }
    public struct Offset { }
    public struct SampleRange { }
    public struct Threshold { }
    public struct Profile { }
    public struct Report { }
    public struct Window { }
    public struct Cursor { }
    public struct Sequence { }
    public struct Segment { }
    public struct Frame { }
    public struct Tone { }
    public struct Sweep { }
    public struct Tally { }
    public struct FrameNode { }
    public struct CalibrationData { }
    public struct NativeBufferSource { }
    public struct ModuleHandle2 { }
    public struct HandleHolder { }
    public struct DcHandle { }
    public struct MenuHandle { }
    public struct WindowHandle { }
    public struct CFile { }
    public struct FileStatus { }
    public struct ThreadData { }
    public struct ThrowInfo { }
    public struct TypeDescriptor { }
    public struct FrameInfo { }
    public struct FrameContext { }
    public struct ExceptionHeader { }
}

namespace b
{
    public struct Buffer { }
}
