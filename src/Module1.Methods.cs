/*
 * Builds and evaluates interpolation over equally spaced sample tables, sums a spectrum against
 * calibration tables, and holds the program entry point together with the module start-up and
 * shut-down steps. A Measurement keeps a count at offset 0, the first and last abscissa at 8 and
 * 16, a divisor at 24 and its doubles from 32. Lookups clamp the wavelength, pick linear or
 * cubic-spline interpolation by sample spacing, and divide by the divisor; SumCalibrationTable
 * then weights each spectrum sample by that result. Module loading stores a failure message in a
 * GCHandle before each stage, so a thrown exception reports the stage that failed, and it
 * registers a domain-unload handler that runs only once. Unloading runs an exit-function table
 * whose encoded start and end pointers live in static slots and which grows under a lock object
 * whose lifetime follows a scope counter.
 */
using Native;
using NativeExceptions;
using PeldeDex;
using Ui;
using Reflection;
using Microsoft.VisualC;
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security;
using System.Security.Permissions;
using System.Threading;
using System.Windows.Forms;

unsafe internal partial class Module1
{
    /// <summary>
    /// Fits a cubic to each pair of consecutive points and writes per-interval coefficients into
    /// slope, square and cube, each of which needs room for count doubles. The outcome goes to
    /// *error: 0 on success, 1 for fewer than two points, 2 when x is not strictly increasing. The
    /// return value is 0 in every case. When a clamp flag is anything but 1, that end follows the
    /// unclamped rules below.
    /// </summary>
    internal unsafe static int BuildCubicSpline(int count, int clampStart, int clampEnd, double startSlope, double endSlope, double* x, double* y, double* slope, double* square, double* cube, int* error)
    {
        int last = count - 1;
        *error = 0;
        if (count < 2)
        {
            *error = 1;
        }
        else
        {
            int increasing = 1;
            // The scan checks every pair and does not stop early; one non-increasing step
            // anywhere, including a repeated x, rejects the input.
            for (int i = 1; i < count; i++)
            {
                if (x[i] <= x[i - 1])
                {
                    increasing = 0;
                }
            }
            if (increasing == 0)
            {
                *error = 2;
            }
            else if (count >= 3)
            {
                // For three or more points the second-derivative terms come from a tridiagonal
                // system. cube holds the interval widths and off-diagonals, slope holds the
                // diagonal, and square holds the right-hand side, first as divided differences and
                // then as their differences.
                cube[0] = x[1] - x[0];
                // square[1] starts as the first divided difference, and the loop turns each
                // square[i] into the next divided difference minus the current one. Example:
                // x={0,1,3}, y={0,1,5} gives cube={1,2}, slope[1]=6, square[2]=2 and
                // square[1]=2-1=1.
                square[1] = (y[1] - y[0]) / cube[0];
                for (int i = 1; i < last; i++)
                {
                    cube[i] = x[i + 1] - x[i];
                    slope[i] = 2 * (cube[i - 1] + cube[i]);
                    square[i + 1] = (y[i + 1] - y[i]) / cube[i];
                    square[i] = square[i + 1] - square[i];
                }
                // Row 0 reads -h0·s0 + h0·s1 = square[0], so with square[0]=0 (the three-point
                // case) the end term equals its neighbour's; the last row works the same way with
                // the last interval width.
                slope[0] = -cube[0];
                slope[last] = -cube[count - 2];
                square[0] = 0;
                square[last] = 0;
                if (count != 3)
                {
                    // For four or more points, each end is matched to the third divided difference
                    // of the four nearest points. Indices 0..3 and count-4..count-1 must therefore
                    // exist, which count >= 4 ensures.
                    square[0] = square[2] / (x[3] - x[1]) - square[1] / (x[2] - x[0]);
                    square[last] = square[count - 2] / (x[last] - x[count - 3]) - square[count - 3] / (x[count - 2] - x[count - 4]);
                    square[0] = square[0] * cube[0] * cube[0] / (x[3] - x[0]);
                    square[last] = -square[last] * cube[count - 2] * cube[count - 2] / (x[last] - x[count - 4]);
                }
                // When clampStart is 1, the first end row is replaced so that the slope at x[0]
                // equals startSlope.
                if (clampStart == 1)
                {
                    slope[0] = 2 * (x[1] - x[0]);
                    square[0] = (y[1] - y[0]) / (x[1] - x[0]) - startSlope;
                }
                // When clampEnd is 1, the last end row is replaced so that the slope at the last
                // point equals endSlope.
                if (clampEnd == 1)
                {
                    slope[last] = 2 * (x[last] - x[count - 2]);
                    square[last] = endSlope - (y[last] - y[count - 2]) / (x[last] - x[count - 2]);
                }
                // Forward elimination of the tridiagonal system. It needs every pivot slope[i-1]
                // to be nonzero, which holds for increasing abscissae.
                for (int i = 1; i < count; i++)
                {
                    // factor removes the sub-diagonal entry of row i using the row above. The
                    // matrix is symmetric, so cube[i-1] serves as both the sub-diagonal and the
                    // super-diagonal.
                    double factor = cube[i - 1] / slope[i - 1];
                    slope[i] = slope[i] - factor * cube[i - 1];
                    square[i] = square[i] - factor * square[i - 1];
                }
                // The bottom unknown is solved first because back substitution needs square[last]
                // before it steps upward.
                square[last] = square[last] / slope[last];
                // Back substitution from the last row upward. After this loop square holds the
                // solved second-derivative terms.
                for (int j = 0; j < last; j++)
                {
                    // i runs from count-2 down to 0, and each row uses the square[i+1] already
                    // solved.
                    int i = count - j - 2;
                    square[i] = (square[i] - cube[i] * square[i + 1]) / slope[i];
                }
                // The end slope is computed before the loop below, because that loop overwrites
                // cube[count-2] and square[count-2], which this line reads.
                slope[last] = (y[last] - y[count - 2]) / cube[count - 2] + cube[count - 2] * (square[count - 2] + 2 * square[last]);
                // The unknowns are turned into polynomial coefficients in place: slope then holds
                // the linear term, cube the cubic term, and square, multiplied by 3, the quadratic
                // term.
                for (int i = 0; i < last; i++)
                {
                    // The linear term follows from matching y at both ends of interval i. It must
                    // be computed before cube[i] and square[i] are overwritten on the next two
                    // lines.
                    slope[i] = (y[i + 1] - y[i]) / cube[i] - cube[i] * (square[i + 1] + 2 * square[i]);
                    cube[i] = (square[i + 1] - square[i]) / cube[i];
                    square[i] = 3 * square[i];
                }
                square[last] = 3 * square[last];
                // The last slot copies the final interval width so that index last has a full
                // coefficient set. EvaluateSpline can land on that index when x is past the last
                // point.
                cube[last] = cube[count - 2];
            }
            else
            {
                // Two points give a straight line: both slots get the same slope and zero higher
                // terms, so slot 1 also extrapolates. Example: x={0,2}, y={1,5} gives slope 2, and
                // EvaluateSpline at 3 returns 5 + 1·2 = 7.
                slope[0] = (y[1] - y[0]) / (x[1] - x[0]);
                square[0] = 0;
                cube[0] = 0;
                slope[1] = slope[0];
                square[1] = 0;
                cube[1] = 0;
            }
        }
        // Only *error carries the outcome; zg reads neither it nor this return value.
        return 0;
    }

    /// <summary>
    /// Evaluates the spline from BuildCubicSpline at value, using *index as an interval cached
    /// between calls and writing the chosen interval back to it. The interval is the largest i with
    /// x[i] &lt;= value, so a value past the last abscissa lands on count-1 and is extrapolated
    /// with that slot's coefficients. count must be at least 2, since x[low + 1] is read.
    /// </summary>
    internal unsafe static double EvaluateSpline(int count, double value, double* x, double* y, double* slope, double* square, double* cube, int* index)
    {
        int low = *index;
        // A stale or out-of-range cached index is reset to 0 before it is used to index
        // x[low + 1].
        if (low >= count - 1)
        {
            low = 0;
        }
        if (low < 0)
        {
            low = 0;
        }
        // The cached interval is used only if it still brackets value. Otherwise a binary search
        // finds the largest i with x[i] <= value, falling back to 0 when value lies below x[0].
        if (x[low] > value || x[low + 1] < value)
        {
            low = 0;
            int high = count;
            do
            {
                // Example with x={0,1,2,3} and value 2.5: low=0, high=4; middle 2 has x=2 <= 2.5,
                // so low=2; middle 3 has x=3 > 2.5, so high=3; the loop stops with low=2. A value
                // of 5 ends with low=3.
                int middle = (low + high) / 2;
                if (value < x[middle])
                {
                    high = middle;
                }
                if (value >= x[middle])
                {
                    low = middle;
                }
            }
            while (high > low + 1);
        }
        *index = low;
        // Horner form of the cubic in dx = value - x[low]. Points outside the table are
        // extrapolated from the end interval.
        double dx = value - x[low];
        return y[low] + dx * (slope[low] + dx * (square[low] + dx * cube[low]));
    }

    /// <summary>
    /// The Reset methods each assign one constant to one static slot; they take no input.
    /// </summary>
    internal static void ResetRm()
    {
        Slot126 = ControlWord.Flag0100;
    }

    internal static void ResetRk()
    {
        Slot125 = ControlWord.Flag0001;
    }

    internal static void ResetRi()
    {
        Slot124 = ControlWord.Flag0010;
    }

    internal static void ResetRg()
    {
        Slot123 = PrecisionMode.TowardZero;
    }

    internal static void ResetRe()
    {
        Slot122 = PrecisionMode.ToNearest;
    }

    internal static void ResetRc()
    {
        Slot121 = PrecisionMode.TowardInfinity;
    }

    internal static void ResetRa()
    {
        Slot120 = PrecisionMode.TowardNegativeInfinity;
    }

    internal static void ResetQyToInfinity()
    {
        Slot119 = double.PositiveInfinity;
    }

    /// <summary>
    /// Copies Slot119 as it is at call time, so Slot118 becomes positive infinity only if
    /// ResetQyToInfinity ran first.
    /// </summary>
    internal static void CopyQyToQw()
    {
        Slot118 = Slot119;
    }

    internal unsafe static int BuildSpectralTable(Measurement* m, double @as)
    {
        if (@as < 1.0 || @as > 1000000.0)
        {
            return 1;
        }
        *(int*)m = 531;
        *(double*)((byte*)m + 8) = 300.0;
        *(double*)((byte*)m + 16) = 830.0;
        double num = 5.6E-07;
        // num2 is 0.01 times the same expression at abscissa 560 (λ = 5.6E-07). The sample at
        // i=260 (300 + 260 = 560) therefore comes out near 100, and divided by the divisor 100 set
        // below, near 1.
        double num2 = 0.01 * (3.74183E-16 * Pow(num, -5.0)) / (exp(0.014388 / (num * @as)) - 1.0);
        for (int i = 0; i < *(int*)m; i++)
        {
            // The abscissa of sample i is first + i·(last − first)/(count − 1), here 300 + i. The
            // table loops below use the same spacing formula.
            num = 1E-09 * (*(double*)((byte*)m + 8) + i * (*(double*)((byte*)m + 16) - *(double*)((byte*)m + 8)) / (*(int*)m - 1.0));
            *(double*)((byte*)m + 32 + i * 8) = 3.74183E-16 * Pow(num, -5.0) / (exp(0.014388 / (num * @as)) - 1.0);
            *(double*)((byte*)m + 32 + i * 8) = *(double*)((byte*)m + 32 + i * 8) / num2;
        }
        *(double*)((byte*)m + 24) = 100.0;
        return 0;
    }

    internal unsafe static void CopyAndWeightTable(Measurement* m, Measurement* @as)
    {
        *(int*)m = *(int*)@as;
        *(double*)((byte*)m + 8) = *(double*)((byte*)@as + 8);
        *(double*)((byte*)m + 16) = *(double*)((byte*)@as + 16);
        *(double*)((byte*)m + 24) = *(double*)((byte*)@as + 24);
        for (int i = 0; i < *(int*)@as; i++)
        {
            double num = *(double*)((byte*)@as + 8) + i * (*(double*)((byte*)@as + 16) - *(double*)((byte*)@as + 8)) / (*(int*)@as - 1.0);
            double num2 = 1.0;
            if (num <= 395.0)
            {
                num2 = 0.0;
            }
            else if (num < 425.0)
            {
                num2 = (num - 395.0) / 30.0;
                // t = (λ − 395)/30 runs from 0 to 1 across the ramp. Example: λ = 410 gives t =
                // 0.5 and weight 0.25·(3 − 1) = 0.5.
                num2 = num2 * num2 * (3.0 - 2.0 * num2);
            }
            *(double*)((byte*)m + 32 + i * 8) = num2 * *(double*)((byte*)@as + 32 + i * 8);
        }
    }

    internal unsafe static sbyte* AllocateEmptyBuffer(NativeBufferSource m)
    {
        return null;
    }

    internal unsafe static int ReadTableWithMode(sbyte* m, Measurement* @as, int by, int @do)
    {
        return 0;
    }

    internal unsafe static int WriteTableWithMode(Measurement* m, sbyte* @as, int* by, int @do, int @if, int @in)
    {
        return 0;
    }

    internal unsafe static int ReadTable(sbyte* m, Measurement* @as)
    {
        return ReadTableWithMode(m, @as, 1, 0);
    }

    internal unsafe static int ReadTableStrict(sbyte* m, Measurement* @as)
    {
        return ReadTableWithMode(m, @as, 3, 1);
    }

    internal unsafe static int LookupTableValue(Measurement* m, double* @as, double by)
    {
        int num = 1;
        if (by < *(double*)((byte*)m + 8))
        {
            by = *(double*)((byte*)m + 8);
            num = 0;
        }
        if (by > *(double*)((byte*)m + 16))
        {
            by = *(double*)((byte*)m + 16);
            num = 0;
        }
        double num2 = (by - *(double*)((byte*)m + 8)) / (*(double*)((byte*)m + 16) - *(double*)((byte*)m + 8));
        num2 = num2 * (*(int*)m - 1.0);
        // Example with first 300, last 830 and count 531: by = 412.5 gives position 112.5, index
        // 112 and fraction 0.5, so the result is the mean of samples 112 and 113.
        int num3 = (int)floor(num2);
        if (num3 < 0)
        {
            num3 = 0;
        }
        else if (num3 > *(int*)m - 2)
        {
            num3 = *(int*)m - 2;
        }
        double num4 = num2 - num3;
        *@as = (1.0 - num4) * *(double*)((byte*)m + 32 + num3 * 8) + num4 * *(double*)((byte*)m + 32 + (num3 + 1) * 8);
        return num;
    }

    /// <summary>
    /// Picks the interpolation by sample spacing: spacing below 5.01 uses linear lookup and wider
    /// spacing uses the spline in zg. Example over 300..830: 531 samples (spacing 1) and 107
    /// samples (spacing 5) are linear, while 54 samples (spacing 10) use the spline.
    /// </summary>
    internal unsafe static int LookupAdaptive(Measurement* m, double* @as, double by)
    {
        int result;
        if ((*(double*)((byte*)m + 16) - *(double*)((byte*)m + 8)) / (*(int*)m - 1.0) < 5.01)
        {
            result = LookupTableValue(m, @as, by);
        }
        else
        {
            result = zg(m, @as, by);
        }
        return result;
    }

    /// <summary>
    /// Cubic-spline interpolation in a coarse, uniformly spaced table. As in LookupTableValue, a
    /// wavelength outside [first, last] is clamped to the nearest end and the result is 0; a
    /// wavelength inside gives 1.
    /// </summary>
    internal unsafe static int zg(Measurement* m, double* @as, double by)
    {
        int result = 1;
        int count = m->Count;
        int error = 0;
        int index = 0;
        // The four work arrays are stack-allocated and refilled on every call, so each lookup fits
        // a full spline of count points. index starts at 0, so the interval cache in
        // EvaluateSpline never carries over between calls.
        double* x = stackalloc double[count];
        double* slope = stackalloc double[count];
        double* square = stackalloc double[count];
        double* cube = stackalloc double[count];
        if (by < m->First)
        {
            by = m->First;
            result = 0;
        }
        if (by > m->Last)
        {
            by = m->Last;
            result = 0;
        }
        for (int i = 0; i < count; i++)
        {
            x[i] = m->First + i * (m->Last - m->First) / (count - 1.0);
        }
        // The abscissae built above are strictly increasing whenever last > first and count ≥ 2,
        // which is what BuildCubicSpline checks. Both clamp flags are 0, so the unclamped end
        // rules apply.
        BuildCubicSpline(count, 0, 0, 0, 0, x, m->Samples, slope, square, cube, &error);
        *@as = EvaluateSpline(count, by, x, m->Samples, slope, square, cube, &index);
        return result;
    }

    /// <summary>
    /// Returns the LookupAdaptive result divided by the divisor at offset 24, and passes the
    /// in-range flag through unchanged. For a table from BuildSpectralTable the divisor is 100.
    /// </summary>
    internal unsafe static int LookupScaled(Measurement* m, double* @as, double by)
    {
        int result = LookupAdaptive(m, @as, by);
        *@as = *@as / *(double*)((byte*)m + 24);
        return result;
    }

    internal unsafe static int LookupScaledDirect(Measurement* m, double* @as, double by)
    {
        int result = LookupTableValue(m, @as, by);
        *@as = *@as / *(double*)((byte*)m + 24);
        return result;
    }

    /// <summary>
    /// Folds the divisor into the samples and sets it to 1, so LookupScaled and LookupScaledDirect
    /// give the same values before and after. Example: divisor 100 and sample 250 become divisor 1
    /// and sample 2.5.
    /// </summary>
    internal unsafe static void NormalizeTable(Measurement* m)
    {
        for (int i = 0; i < *(int*)m; i++)
        {
            *(double*)((byte*)m + 32 + i * 8) = *(double*)((byte*)m + 32 + i * 8) / *(double*)((byte*)m + 24);
        }
        *(double*)((byte*)m + 24) = 1.0;
    }

    /// <summary>
    /// The value comes from byte offset 48432 of the calibration block; a null destination skips
    /// the read.
    /// </summary>
    internal unsafe static void ReadCalibrationValue(CalibrationData* m, double* @as)
    {
        if (@as != null)
        {
            *@as = *(double*)((byte*)m + 48432);
        }
    }

    /// <summary>
    /// Sums table 0 of the calibration block against the spectrum with adaptive lookup; the Direct
    /// variant below uses linear lookup only.
    /// </summary>
    internal unsafe static void ApplyCalibrationTable(CalibrationData* m, double* @as, Measurement* by)
    {
        zg(m, 0, @as, by);
    }

    internal unsafe static void ApplyCalibrationTableDirect(CalibrationData* m, double* @as, Measurement* by)
    {
        zh(m, 0, @as, by);
    }

    /// <summary>
    /// The calibration data holds its tables one after another. Table @as, looked up at each
    /// wavelength of the spectrum @do and weighted by its sample, is summed into *by: adaptively
    /// (zg) or by linear interpolation only (zh).
    /// </summary>
    internal unsafe static void zg(CalibrationData* m, int @as, double* by, Measurement* @do)
    {
        // Adding @as to a Measurement pointer steps in whole Measurement sizes, so table @as
        // begins @as·sizeof(Measurement) bytes into the block.
        SumCalibrationTable((Measurement*)m + @as, by, @do, &LookupScaled);
    }

    internal unsafe static void zh(CalibrationData* m, int @as, double* by, Measurement* @do)
    {
        SumCalibrationTable((Measurement*)m + @as, by, @do, &LookupScaledDirect);
    }

    internal unsafe static void SumCalibrationTable(Measurement* m, double* @as, Measurement* by, delegate*<Measurement*, double*, double, int> lookup)
    {
        double weight = 0;
        *@as = 0;
        for (int i = 0; i < by->Count; i++)
        {
            lookup(m, &weight, by->First + i * (by->Last - by->First) / (by->Count - 1.0));
            *@as += weight * by->Samples[i];
        }
    }

    internal unsafe static void DisposeCalibrationData(CalibrationData* m)
    {
        Free(m);
    }

    internal unsafe static void ComputeChromaticityCoefficients(double* m, double* @as)
    {
        double num = @as[1];
        double num2 = @as[2];
        *m = *@as;
        m[1] = (4.0 - num - 10.0 * num2) / num2;
        m[2] = (1.708 * num2 - 1.481 * num + 0.404) / num2;
    }

    internal static void ResetSg()
    {
        Slot135 = ControlWord.Flag0100;
    }

    internal static void ResetSe()
    {
        Slot134 = ControlWord.Flag0001;
    }

    internal static void ResetSc()
    {
        Slot133 = ControlWord.Flag0010;
    }

    internal static void ResetSa()
    {
        Slot132 = PrecisionMode.TowardZero;
    }

    internal static void ResetRy()
    {
        Slot131 = PrecisionMode.ToNearest;
    }

    internal static void ResetRw()
    {
        Slot130 = PrecisionMode.TowardInfinity;
    }

    internal static void ResetRu()
    {
        Slot129 = PrecisionMode.TowardNegativeInfinity;
    }

    /// <summary>
    /// A named mutex allows one running instance. The process that gets it within 100 ms runs
    /// MainForm; any other process shows an error box and exits. Both paths return 0.
    /// </summary>
    [STAThread]
    internal static int Main(string[] m)
    {
        // Both calls must happen before the first window is created;
        // SetCompatibleTextRenderingDefault throws if it is called after that.
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Mutex mutex = new Mutex(false, "0391699F-CBFB-494C-9DE9-362C80F47CE1");
        if (!mutex.WaitOne(100, true))
        {
            MessageBox.Show("An instance of the Galdavio Calibrator is already running", "Galdavio Calibrator", MessageBoxButtons.OK, MessageBoxIcon.Hand);
        }
        else
        {
            Application.Run(new MainForm());
            // The mutex is released only after Application.Run returns, so a second launch is
            // refused for as long as the main form is open.
            mutex.ReleaseMutex();
        }
        return 0;
    }

    internal static void ResetSy()
    {
        Slot144 = ControlWord.Flag0100;
    }

    internal static void ResetSw()
    {
        Slot143 = ControlWord.Flag0001;
    }

    internal static void ResetSu()
    {
        Slot142 = ControlWord.Flag0010;
    }

    internal static void ResetSs()
    {
        Slot141 = PrecisionMode.TowardZero;
    }

    internal static void ResetSq()
    {
        Slot140 = PrecisionMode.ToNearest;
    }

    internal static void ResetSo()
    {
        Slot139 = PrecisionMode.TowardInfinity;
    }

    internal static void ResetSm()
    {
        Slot138 = PrecisionMode.TowardNegativeInfinity;
    }

    internal static void ResetSkToInfinity()
    {
        Slot137 = double.PositiveInfinity;
    }

    internal static void CopySkToSi()
    {
        // Copies Slot137 as it is at call time, so it is positive infinity only if
        // ResetSkToInfinity ran first.
        Slot136 = Slot137;
    }

    internal static double difftime(long end, long start)
    {
        // Forwards to _difftime64 with the arguments in the same order.
        return _difftime64(end, start);
    }

    internal unsafe static long time(long* timer)
    {
        return _time64(timer);
    }

    internal static void ResetTo()
    {
        Slot152 = ControlWord.Flag0100;
    }

    internal static void ResetTm()
    {
        Slot151 = ControlWord.Flag0001;
    }

    internal static void ResetTk()
    {
        Slot150 = ControlWord.Flag0010;
    }

    internal static void ResetTi()
    {
        Slot149 = PrecisionMode.TowardZero;
    }

    internal static void ResetTg()
    {
        Slot148 = PrecisionMode.ToNearest;
    }

    internal static void ResetTe()
    {
        Slot147 = PrecisionMode.TowardInfinity;
    }

    internal static void ResetTc()
    {
        Slot146 = PrecisionMode.TowardNegativeInfinity;
    }

    internal static void ResetUg()
    {
        Slot159 = ControlWord.Flag0100;
    }

    internal static void ResetUe()
    {
        Slot158 = ControlWord.Flag0001;
    }

    internal static void ResetUc()
    {
        Slot157 = ControlWord.Flag0010;
    }

    internal static void ResetUa()
    {
        Slot156 = PrecisionMode.TowardZero;
    }

    internal static void ResetTy()
    {
        Slot155 = PrecisionMode.ToNearest;
    }

    internal static void ResetTw()
    {
        Slot154 = PrecisionMode.TowardInfinity;
    }

    internal static void ResetTu()
    {
        Slot153 = PrecisionMode.TowardNegativeInfinity;
    }

    internal static void ResetUw()
    {
        Slot167 = ControlWord.Flag0100;
    }

    internal static void ResetUu()
    {
        Slot166 = ControlWord.Flag0001;
    }

    internal static void ResetUs()
    {
        Slot165 = ControlWord.Flag0010;
    }

    internal static void ResetUq()
    {
        Slot164 = PrecisionMode.TowardZero;
    }

    internal static void ResetUo()
    {
        Slot163 = PrecisionMode.ToNearest;
    }

    internal static void ResetUm()
    {
        Slot162 = PrecisionMode.TowardInfinity;
    }

    internal static void ResetUk()
    {
        Slot161 = PrecisionMode.TowardNegativeInfinity;
    }

    internal static void ResetVn()
    {
        Slot176 = ControlWord.Flag0100;
    }

    internal static void ResetVu()
    {
        Slot179 = ControlWord.Flag0001;
    }

    internal static void ResetVr()
    {
        Slot177 = ControlWord.Flag0010;
    }

    internal static void ResetVh()
    {
        Slot173 = PrecisionMode.TowardZero;
    }

    internal static void ResetVt()
    {
        Slot178 = PrecisionMode.ToNearest;
    }

    internal static void ResetVc()
    {
        Slot170 = PrecisionMode.TowardInfinity;
    }

    internal static void ResetVj()
    {
        Slot174 = PrecisionMode.TowardNegativeInfinity;
    }

    internal static void ResetVbToInfinity()
    {
        Slot169 = double.PositiveInfinity;
    }

    internal static void CopyVbToVg()
    {
        // Copies Slot169 as it is at call time, so it is positive infinity only if
        // ResetVbToInfinity ran first.
        Slot172 = Slot169;
    }

    internal static void ThrowNestedException(Exception m, Exception @as)
    {
        // Used when cleanup after a load failure throws as well. m is the load exception and @as
        // the cleanup exception, and the new exception keeps both.
        throw new NestedLoadException(ModuleLoadException.NativeLoadFailureNote, m, @as);
    }

    internal static void ThrowLoadException(string m, Exception @as)
    {
        throw new ModuleLoadException(m, @as);
    }

    internal static void AddUnloadHandler(EventHandler m)
    {
        AppDomainEvents.akn.ako(m);
    }

    internal static void ResetVx()
    {
        // Slot181 marks that InitializeModule got through both init stages; OnDomainUnload does
        // nothing while it is 0.
        Slot181 = 0;
    }

    internal static void ResetUy()
    {
        // Slot168 is the once-only guard that OnDomainUnload sets with Interlocked.Exchange;
        // setting it back to 0 re-arms the handler.
        Slot168 = 0;
    }

    internal static void ResetVl()
    {
        Slot175 = false;
    }

    internal static void ResetWa()
    {
        Slot182 = LifetimeState.LifetimeStatus.NotStarted;
    }

    internal static void ResetVv()
    {
        Slot180 = LifetimeState.LifetimeStatus.NotStarted;
    }

    internal static void ResetWe()
    {
        Slot183 = LifetimeState.LifetimeStatus.NotStarted;
    }

    internal static void ResetVe()
    {
        // Slot171 moves to Initialized in zh during process initialisation.
        Slot171 = LifetimeState.LifetimeStatus.NotStarted;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal unsafe static void RegisterUnloadEvents(ModuleHandle2* m)
    {
        // The message is set before subscribing, so an exception from AddUnloadHandler is reported
        // with this stage's text.
        SetHandleTarget((HandleHolder*)m, "The C++ module failed to load during registration for the unload events.\n");
        AddUnloadHandler(new EventHandler(OnDomainUnload));
    }

    [DebuggerStepThrough]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [SecurityCritical]
    internal unsafe static void InitializeModule(ModuleHandle2* m)
    {
        // The stages run in a fixed order (native, process, mark initialised, register unload),
        // and each one updates the handle's message first. Slot181 is set only after both init
        // stages succeed, so a failure before that point leaves OnDomainUnload inactive.
        Slot175 = AppDomain.CurrentDomain.IsDefaultAppDomain();
        zg(m);
        zh(m);
        Slot181 = 1;
        RegisterUnloadEvents(m);
    }

    /// <summary>
    /// Native initialisation: the exit-function table that BeginUnload runs.
    /// </summary>
    [SecurityCritical]
    internal unsafe static void zg(ModuleHandle2* m)
    {
        SetHandleTarget((HandleHolder*)m, "The C++ module failed to load during native initialization.\n");
        InitializeFunctionTable();
    }

    /// <summary>
    /// Process initialisation: marks the module's lifetime as started.
    /// </summary>
    [SecurityCritical]
    internal unsafe static void zh(ModuleHandle2* m)
    {
        SetHandleTarget((HandleHolder*)m, "The C++ module failed to load during process initialization.\n");
        Slot171 = LifetimeState.LifetimeStatus.Initialized;
    }

    /// <summary>
    /// Runs the functions of the exit-function table, the last added first, then frees the table.
    /// </summary>
    [SecurityCritical]
    internal unsafe static void afy()
    {
        if (Slot185 != null)
        {
            // Both slots hold encoded pointers that must be decoded before use; end points one
            // past the last entry.
            delegate*<void>* start = (delegate*<void>*)DecodePointer(Slot185);
            delegate*<void>* end = (delegate*<void>*)DecodePointer(Slot191);
            while (end > start)
            {
                // Decrementing first makes the loop call the entries from end − 1 down to start.
                end--;
                (*end)();
            }
            // The block is freed and both slots are cleared, so a second call finds Slot185 null
            // and does nothing.
            Marshal.FreeHGlobal(new IntPtr(start));
            Slot185 = null;
            Slot191 = null;
        }
    }

    [SecurityCritical]
    internal static void BeginUnload()
    {
        afy();
    }

    [SecurityCritical]
    [PrePrepareMethod]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    internal static void OnDomainUnload(object m, EventArgs @as)
    {
        // Exchange stores 1 and returns the old value, so only the first notification after
        // initialisation runs BeginUnload. Later or concurrent notifications see 1 and skip it.
        if (Slot181 != 0 && Interlocked.Exchange(ref Slot168, 1) == 0)
        {
            BeginUnload();
        }
    }

    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [DebuggerStepThrough]
    [SecurityCritical]
    internal unsafe static void HandleUnloadFailure(ModuleHandle2* m, Exception @as)
    {
        // Runs the exit functions added so far after a failed load. If they throw, the nested
        // exception carries both failures. If they succeed, control returns to LoadModuleSafely,
        // which then throws.
        try
        {
            BeginUnload();
        }
        catch (Exception e)
        {
            ThrowNestedException(@as, e);
        }
    }

    [SecurityCritical]
    internal unsafe static ModuleHandle2* AllocateModuleHandle(ModuleHandle2* m)
    {
        // This must run before LoadModuleSafely, because every SetHandleTarget call rebuilds a
        // GCHandle from the int stored at the start of m.
        AllocateGcHandle((HandleHolder*)m);
        return m;
    }

    [SecurityCritical]
    internal unsafe static void FreeModuleHandle(ModuleHandle2* m)
    {
        FreeGcHandle((HandleHolder*)m);
    }

    [SecurityCritical]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [DebuggerStepThrough]
    internal unsafe static void LoadModuleSafely(ModuleHandle2* m)
    {
        try
        {
            SetHandleTarget((HandleHolder*)m, "The C++ module failed to load.\n");
            InitializeModule(m);
        }
        catch (Exception e)
        {
            // The message read here is the one the last stage entered set before the exception.
            // Example: a throw inside InitializeFunctionTable yields the native-initialization
            // text.
            HandleUnloadFailure(m, e);
            ThrowLoadException(GetHandleTarget((HandleHolder*)m), e);
        }
    }

    [SecuritySafeCritical]
    [DebuggerStepThrough]
    internal unsafe static HandleHolder* AllocateGcHandle(HandleHolder* m)
    {
        // The handle starts with a null target and is stored as its pointer value cast to int in
        // the first four bytes of m. The other handle methods rebuild the GCHandle from those
        // bytes.
        IntPtr intPtr = (IntPtr)GCHandle.Alloc(null);
        *(int*)m = (int)intPtr.ToPointer();
        return m;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal unsafe static void FreeGcHandle(HandleHolder* m)
    {
        IntPtr intPtr = new IntPtr(*(int*)m);
        GCHandle gCHandle = (GCHandle)intPtr;
        gCHandle.Free();
        *(int*)m = 0;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal unsafe static HandleHolder* SetHandleTarget(HandleHolder* m, string @as)
    {
        IntPtr intPtr = new IntPtr(*(int*)m);
        GCHandle gCHandle = (GCHandle)intPtr;
        gCHandle.Target = @as;
        return m;
    }

    [SecuritySafeCritical]
    internal unsafe static string GetHandleTarget(HandleHolder* m)
    {
        IntPtr intPtr = new IntPtr(*(int*)m);
        GCHandle gCHandle = (GCHandle)intPtr;
        // The cast works for null or string targets, and SetHandleTarget stores only strings.
        return (string)gCHandle.Target;
    }

    internal static void ResetWp()
    {
        Slot189 = ControlWord.Flag0100;
    }

    internal static void ResetWv()
    {
        Slot193 = ControlWord.Flag0001;
    }

    internal static void ResetWs()
    {
        Slot190 = ControlWord.Flag0010;
    }

    internal static void ResetWl()
    {
        Slot187 = PrecisionMode.TowardZero;
    }

    internal static void ResetWu()
    {
        Slot192 = PrecisionMode.ToNearest;
    }

    internal static void ResetWk()
    {
        Slot186 = PrecisionMode.TowardInfinity;
    }

    internal static void ResetWn()
    {
        Slot188 = PrecisionMode.TowardNegativeInfinity;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal unsafe static ValueType GetHandleValue()
    {
        // Slot194 holds the IntPtr form of a GCHandle to the lock object. The handle is returned
        // boxed so that null can mean none exists.
        if (Slot194 != null)
        {
            IntPtr ptr = new IntPtr(Slot194);
            return (ValueType)GCHandle.FromIntPtr(ptr);
        }
        return null;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal unsafe static void ReleaseHandleValue(object m)
    {
        // Clears Slot194, then zh stores a fresh handle to m there. IncrementScopeDepth calls this
        // only when no lock object exists.
        Slot194 = null;
        zh(m);
    }

    /// <summary>
    /// Keeps the lock object m in a new GCHandle at Slot194.
    /// </summary>
    [SecurityCritical]
    internal unsafe static void zh(object m)
    {
        Slot194 = GCHandle.ToIntPtr(GCHandle.Alloc(m)).ToPointer();
    }

    /// <summary>
    /// The lock object held at Slot194, or null when there is none.
    /// </summary>
    [SecurityCritical]
    internal static object akw()
    {
        ValueType handle = GetHandleValue();
        return handle == null ? null : ((GCHandle)handle).Target;
    }

    /// <summary>
    /// Frees the lock object's handle when the last scope is left.
    /// </summary>
    [SecurityCritical]
    internal unsafe static void afs()
    {
        ValueType handle = GetHandleValue();
        if (handle != null)
        {
            ((GCHandle)handle).Free();
            Slot194 = null;
        }
    }

    [DebuggerStepThrough]
    [SecuritySafeCritical]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsHandleAllocated()
    {
        // True when Slot194 holds a handle whose target is non-null; the lock objects stored here
        // are always new objects.
        return akw() != null;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal static void IncrementScopeDepth()
    {
        // Slot195 counts nested scopes. The first entry creates the lock object and restarts the
        // count at 0 before incrementing, so that scope leaves depth 1.
        if (!IsHandleAllocated())
        {
            ReleaseHandleValue(new object());
            Slot195 = 0;
        }
        Slot195++;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal static void DecrementScopeDepth()
    {
        Slot195--;
        // Leaving the scope that brings the depth to 0 frees the lock object; the next
        // IncrementScopeDepth creates a new one.
        if (Slot195 == 0)
        {
            afs();
        }
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal static void EnterHandleLock()
    {
        // Monitor.Enter throws on a null object, so callers check IsHandleAllocated first, as
        // TryEnterHandleLock does.
        Monitor.Enter(akw());
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal static void ExitHandleLock()
    {
        Monitor.Exit(akw());
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool TryEnterHandleLock()
    {
        bool result = false;
        // With no lock object this returns false without locking, and AppendFunctionPointer then
        // adds nothing.
        if (IsHandleAllocated())
        {
            EnterHandleLock();
            result = true;
        }
        return result;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool TryExitHandleLock()
    {
        bool result = false;
        if (IsHandleAllocated())
        {
            ExitHandleLock();
            result = true;
        }
        return result;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool EnterHandleScopeChecked()
    {
        IncrementScopeDepth();
        // This is true after the increment, since IncrementScopeDepth has just made sure a lock
        // object exists.
        return IsHandleAllocated();
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal static void ExitHandleScope()
    {
        DecrementScopeDepth();
    }

    [SecurityCritical]
    internal unsafe static int AppendFunctionPointer(delegate*<void> m, uint* @as, delegate*<void>** by, delegate*<void>** @do)
    {
        bool flag = true;
        if (m == null)
        {
            return -1;
        }
        int result;
        delegate*<void> ptr5 = null;
        if (TryEnterHandleLock() == flag)
        {
            try
            {
                try
                {
                    delegate*<void>* ptr3 = (delegate*<void>*)DecodePointer(*@do);
                    delegate*<void>* ptr = (delegate*<void>*)DecodePointer(*by);
                    int num4 = (int)((byte*)ptr - (byte*)ptr3);
                    // num4 >> 2 is the number of entries in use, counting four bytes each. For a
                    // nonzero capacity, *@as − 1 < used holds exactly when used ≥ *@as, that is,
                    // when the table is full.
                    if (*@as - 1u < (uint)num4 >> 2)
                    {
                        try
                        {
                            // Normal growth adds min(capacity·4, 2048) bytes and min(capacity,
                            // 512) entries. Example: capacity 32 grows the block to 256 bytes and
                            // the capacity to 64; capacity 1024 grows it to 6144 bytes and 1536.
                            uint num2 = *@as * 4;
                            uint num5;
                            if (num2 < 2048u)
                            {
                                num5 = num2;
                            }
                            else
                            {
                                num5 = 2048u;
                            }
                            IntPtr intPtr = Marshal.ReAllocHGlobal(new IntPtr(ptr3), new IntPtr((int)(num2 + num5)));
                            // The end pointer is rebuilt from its byte offset num4 because
                            // ReAllocHGlobal may move the block.
                            ptr = (delegate*<void>*)((byte*)intPtr.ToPointer() + num4);
                            ptr3 = (delegate*<void>*)intPtr.ToPointer();
                            uint num3 = *@as;
                            uint num8;
                            if (512u < num3)
                            {
                                num8 = 512u;
                            }
                            else
                            {
                                num8 = num3;
                            }
                            *@as = num3 + num8;
                        }
                        catch (OutOfMemoryException)
                        {
                            // If the larger request fails, a smaller one adds room for 4 entries
                            // (16 bytes), and the end pointer is shifted by the distance the block
                            // moved. If this request fails too, the outer catch absorbs it and the
                            // result is -1.
                            IntPtr intPtr2 = Marshal.ReAllocHGlobal(new IntPtr(ptr3), new IntPtr((int)(*@as * 4 + 16)));
                            ptr = (delegate*<void>*)((byte*)ptr + ((byte*)intPtr2.ToPointer() - (byte*)ptr3));
                            ptr3 = (delegate*<void>*)intPtr2.ToPointer();
                            *@as = *@as + 4;
                        }
                    }
                    *ptr = m;
                    ptr++;
                    // ptr5 records success; it stays null if any step above threw.
                    ptr5 = m;
                    *@do = (delegate*<void>*)EncodePointer(ptr3);
                    *by = (delegate*<void>*)EncodePointer(ptr);
                }
                catch (OutOfMemoryException)
                {
                }
            }
            finally
            {
                // The lock is released on every path out of the try, including the absorbed
                // out-of-memory case.
                TryExitHandleLock();
            }
        }
        if (ptr5 != null)
        {
            result = 0;
        }
        else
        {
            result = -1;
        }
        return result;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal unsafe static int InitializeFunctionTable()
    {
        // Creates the exit-function table inside a counted scope: 128 bytes with capacity 32 at
        // four bytes per entry, with start and end equal and stored encoded. The method returns 1
        // whether or not the table was created.
        if (EnterHandleScopeChecked())
        {
            IntPtr intPtr = Marshal.AllocHGlobal(128);
            Slot185 = (delegate*<void>*)EncodePointer(intPtr.ToPointer());
            Slot191 = Slot185;
            Slot184 = 32u;
            ResolveFunctionPointer(&agu);
        }
        return 1;
    }

    /// <summary>
    /// The start of the exit-function table.
    /// </summary>
    [SecurityCritical]
    internal unsafe static void* agu()
    {
        return DecodePointer(Slot185);
    }

    internal static void ResetXg()
    {
        Slot199 = ControlWord.Flag0100;
    }

    internal static void ResetXl()
    {
        Slot202 = ControlWord.Flag0001;
    }

    internal static void ResetXj()
    {
        Slot200 = ControlWord.Flag0010;
    }

    internal static void ResetXc()
    {
        Slot197 = PrecisionMode.TowardZero;
    }

    internal static void ResetXk()
    {
        Slot201 = PrecisionMode.ToNearest;
    }

    internal static void ResetXb()
    {
        Slot196 = PrecisionMode.TowardInfinity;
    }

    internal static void ResetXe()
    {
        Slot198 = PrecisionMode.TowardNegativeInfinity;
    }

    [SecurityCritical]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [SecurityPermission(SecurityAction.Assert, UnmanagedCode = true)]
    internal unsafe static int RestoreFrameChain(void* m, void* @as)
    {
        // Works on the per-thread block that GetPtd returns. When m points to a nonzero header
        // pointer, frame info is built at @as from the header's offset-24 pointer. The thread's
        // values at offsets 136 and 140 are saved at @as+8 and @as+12, and offset 136 then points
        // to the header, or to the header already stored there when the tested fields match.
        // Otherwise both saved fields become -1. The counter at offset 144 always drops by one,
        // not below 0.
        if (m != null)
        {
            uint num = *(uint*)m;
            if (num != 0)
            {
                ExceptionHeader* ptr = (ExceptionHeader*)num;
                if (*(int*)ptr == -529697949 && *(int*)((byte*)ptr + 16) == 3 && ((*(int*)((byte*)ptr + 20) == 26820608) || (*(int*)((byte*)ptr + 28) == 0)) && *(int*)((byte*)ptr + 28) == 0)
                {
                    ptr = (ExceptionHeader*)(*(int*)((byte*)GetPtd() + 136));
                }
                CreateFrameInfo((FrameInfo*)@as, (void*)(*(int*)((byte*)ptr + 24)));
                *(int*)((byte*)@as + 8) = *(int*)((byte*)GetPtd() + 136);
                *(int*)((byte*)@as + 8 + 4) = *(int*)((byte*)GetPtd() + 140);
                *(int*)((byte*)GetPtd() + 136) = (int)ptr;
            }
            else
            {
                *(int*)((byte*)@as + 8) = -1;
                *(int*)((byte*)@as + 8 + 4) = -1;
            }
        }
        else
        {
            *(int*)((byte*)@as + 8) = -1;
            *(int*)((byte*)@as + 8 + 4) = -1;
        }
        byte* intPtr = (byte*)GetPtd() + 144;
        *(int*)intPtr = *(int*)intPtr + -1;
        // Example: a counter of 0 becomes -1 and is reset to 0; a counter of 3 becomes 2.
        if (*(int*)((byte*)GetPtd() + 144) < 0)
        {
            *(int*)((byte*)GetPtd() + 144) = 0;
        }
        return 1;
    }
}
