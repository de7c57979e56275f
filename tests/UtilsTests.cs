/*
 * Tests Utils conversions against known values, round trips and hand-built tables. Polynomial
 * calibration, Lab and delta E, Bradford adaptation, RGB matrices, sRGB bytes, table-driven CMYK,
 * LUT file parsing and spectral integration are each checked in their own test. The CMYK tests
 * build lookup tables whose outputs are linear in the grid indices. Interpolated results can
 * therefore be predicted exactly by hand. Tolerances are absolute, and a tolerance of 0 demands
 * exact equality.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using PeltaFen;
using Xunit;

namespace PeltaFen.Tests
{
    public class UtilsTests
    {
        /// <summary>
        /// A bare white triple, passed to the overloads that take XYZ white values instead of an
        /// illuminant and observer.
        /// </summary>
        static readonly double[] D50 = { 0.9642, 1, 0.82491 };
        /// <summary>
        /// These are the Rec. 709 / sRGB primaries and the D65 white point, given as xy
        /// chromaticities.
        /// </summary>
        static readonly double[] Rp = { 0.64, 0.33 };
        static readonly double[] Gp = { 0.30, 0.60 };
        static readonly double[] Bp = { 0.15, 0.06 };
        static readonly double[] Wp = { 0.3127, 0.3290 };

        /// <summary>
        /// Compares element by element within an absolute tolerance and names the failing index in
        /// the message.
        /// </summary>
        static void Close(double[] expected, double[] actual, double tolerance)
        {
            Assert.Equal(expected.Length, actual.Length);
            for (int i = 0; i < expected.Length; i++)
            {
                Assert.True(Math.Abs(expected[i] - actual[i]) <= tolerance, $"[{i}] expected {expected[i]}, got {actual[i]}");
            }
        }

        static double[] Row(double[,] m, int row)
        {
            return Enumerable.Range(0, m.GetLength(1)).Select(j => m[row, j]).ToArray();
        }

        [Fact]
        public void CalibrateXYZPutsEachTermOnItsOwnProduct()
        {
            UInt16[] raw = { 2, 3, 5 };
            // The ten terms for raw (2, 3, 5) in coefficient order are r², rg, rb, r, g², gb, g,
            // b², b and a constant 1.
            double[] products = { 4, 6, 10, 2, 9, 15, 3, 25, 5, 1 };
            for (int t = 0; t < 10; t++)
            {
                byte[] x = new byte[80];
                byte[] y = new byte[80];
                // Each coefficient is an 8-byte double, so coefficient t sits at offset 8t. The x
                // table picks term t alone, and the y table picks term 9 - t scaled by 2. For
                // example, t = 3 gives X = 2 (r) and Y = 2 * 3 (g) = 6.
                BitConverter.GetBytes(1.0).CopyTo(x, 8 * t);
                BitConverter.GetBytes(2.0).CopyTo(y, 8 * (9 - t));
                Close(new[] { products[t], 2 * products[9 - t], 0 }, Utils.CalibrateXYZ(raw, x, y, new byte[80]), 0);
            }
        }

        [Fact]
        public void LabOfWhiteAndRoundTripsOnBothBranches()
        {
            // XYZ equal to the reference white must give L = 100 with zero a and b.
            Close(new double[] { 100, 0, 0 }, Utils.XYZtoLAB(ReferenceWhite.GetReferenceValue(ReferenceWhite.ID_D65_2), ReferenceWhite.ID_D65_2), 1e-9);

            double[] mid = { 0.3, 0.2, 0.5 };
            double[] lab = Utils.XYZtoLAB(mid, ReferenceWhite.Illuminant.D50, ReferenceWhite.Observer.CIE1931);
            Close(mid, Utils.LABtoXYZ(lab, ReferenceWhite.Illuminant.D50, ReferenceWhite.Observer.CIE1931), 1e-12);

            // These values lie below the cube-root threshold, so L is under 8 and both conversions
            // take their linear branch.
            double[] dark = { 0.004, 0.003, 0.006 };
            lab = Utils.XYZtoLAB(dark, ReferenceWhite.ID_A_10);
            Assert.True(lab[0] < 8);
            Close(dark, Utils.LABtoXYZ(lab, ReferenceWhite.ID_A_10), 1e-12);
        }

        [Theory]
        [InlineData(50, 2.6772, -79.7751, 50, 0, -82.7485, 2.0425)]
        [InlineData(50, 0, 0, 50, -1, 2, 2.3669)]
        [InlineData(50, 2.49, -0.001, 50, -2.49, 0.0009, 7.1792)]
        [InlineData(50, -0.001, 2.49, 50, 0.0011, -2.49, 4.7461)]
        [InlineData(50, 2.5, 0, 73, 25, -18, 27.1492)]
        [InlineData(60.2574, -34.0099, 36.2677, 60.4626, -34.1751, 39.4387, 1.2644)]
        public void DeltaE00MatchesSharmaData(double l1, double a1, double b1, double l2, double a2, double b2, double expected)
        {
            // The precision argument 4 compares both values after rounding to four decimals.
            Assert.Equal(expected, Utils.deltaE00(new[] { l1, a1, b1 }, new[] { l2, a2, b2 }), 4);
        }

        [Fact]
        public void DeltaE76IsEuclideanAndDeltaE00Symmetric()
        {
            // The differences (3, 4, 0) form a 3-4-5 triangle, so the Euclidean distance is
            // exactly 5.
            Assert.Equal(5.0, Utils.deltaE76(new double[] { 50, 0, 0 }, new double[] { 53, 4, 0 }), 12);
            // Hues 187 and 4 degrees: the difference wraps either way round, and the mean lies
            // near 275 degrees, where the rotation term weighs the sign of the hue difference.
            double[] lab1 = { 50, -40, -5 };
            double[] lab2 = { 50, 30, 2 };
            Assert.Equal(Utils.deltaE00(lab1, lab2), Utils.deltaE00(lab2, lab1), 12);
        }

        [Fact]
        public void BradfordMatrixAndAdaptation()
        {
            double[] white = ReferenceWhite.GetReferenceValue(ReferenceWhite.ID_D65_2);
            // This is the Bradford matrix that takes XYZ from the D65 white to the D50 white.
            double[,] m = Utils.BradfordTransform(white, ReferenceWhite.GetReferenceValue(ReferenceWhite.ID_D50_2));
            Close(new[] { 1.0478112, 0.0228866, -0.0501270 }, Row(m, 0), 1e-6);
            Close(new[] { 0.0295424, 0.9904844, -0.0170491 }, Row(m, 1), 1e-6);
            Close(new[] { -0.0092345, 0.0150436, 0.7521316 }, Row(m, 2), 1e-6);

            // Adapting the source white must land exactly on the destination white, through both
            // the ID and the enum overloads.
            Close(ReferenceWhite.GetReferenceValue(ReferenceWhite.ID_D50_2), Utils.AdaptXYZ(white, ReferenceWhite.ID_D65_2, ReferenceWhite.ID_D50_2), 1e-12);
            Close(ReferenceWhite.GetReferenceValue(ReferenceWhite.ID_A_2), Utils.AdaptXYZ(white, ReferenceWhite.Illuminant.D65, ReferenceWhite.Observer.CIE1931, ReferenceWhite.Illuminant.A, ReferenceWhite.Observer.CIE1931), 1e-12);
        }

        [Fact]
        public void RgbMatrixAndConversions()
        {
            // Built from these primaries and white point, the matrix must match the familiar sRGB
            // RGB-to-XYZ rows to four decimals.
            double[,] m = Utils.RGBMatrix(Rp, Gp, Bp, Wp);
            Close(new[] { 0.4124, 0.3576, 0.1805 }, Row(m, 0), 1e-4);
            Close(new[] { 0.2126, 0.7152, 0.0722 }, Row(m, 1), 1e-4);
            Close(new[] { 0.0193, 0.1192, 0.9505 }, Row(m, 2), 1e-4);

            double[] white = Utils.RGBtoXYZ(new double[] { 1, 1, 1 }, Rp, Gp, Bp, Wp, ReferenceWhite.Illuminant.D65, ReferenceWhite.Observer.CIE1931);
            // RGB (1, 1, 1) must have the white point's chromaticity.
            Close(Wp, Utils.XYZChromaticity(white), 1e-4);
            double[] rgb = { 0.2, 0.5, 0.8 };
            double[] xyz = Utils.RGBtoXYZ(rgb, Rp, Gp, Bp, Wp, ReferenceWhite.ID_D50_2);
            // The XYZ was adapted to D50, so the inverse must undo both the matrix and the
            // adaptation.
            Close(rgb, Utils.XYZtoRGB(xyz, ReferenceWhite.ID_D50_2, Rp, Gp, Bp, Wp), 1e-12);
        }

        [Fact]
        public void SrgbBytesRoundTripAndClamp()
        {
            double[] red = Utils.sRGBtoXYZ(new byte[] { 255, 0, 0 }, ReferenceWhite.ID_D50_2);
            // Full sRGB red, adapted to D50.
            Close(new[] { 0.4361, 0.2225, 0.0139 }, red, 1e-4);
            Assert.Equal(new byte[] { 255, 0, 0 }, Utils.XYZto_sRGB(red, ReferenceWhite.Illuminant.D50, ReferenceWhite.Observer.CIE1931));

            // A byte value of 2 falls in the linear segment of the sRGB transfer curve.
            byte[] dark = { 2, 2, 2 };
            Assert.Equal(dark, Utils.XYZto_sRGB(Utils.sRGBtoXYZ(dark, ReferenceWhite.ID_D65_2), ReferenceWhite.ID_D65_2));

            // Out-of-gamut XYZ must clamp each channel to the 0 to 255 range instead of wrapping
            // around.
            byte[] clamped = Utils.XYZto_sRGB(new[] { 0.1, 0.5, 2.0 }, ReferenceWhite.ID_D65_2);
            Assert.Equal(0, clamped[0]);
            Assert.Equal(255, clamped[2]);
        }

        /// <summary>
        /// Every column of row i holds step * i. A step of 1 acts as an identity curve over 0 to
        /// 255, and a step of 257 spreads 0 to 255 over 0 to 65535.
        /// </summary>
        static int[,] Ramp(int rows, int cols, int step)
        {
            int[,] table = new int[rows, cols];
            for (int i = 0; i < rows; i++)
            {
                for (int j = 0; j < cols; j++)
                {
                    table[i, j] = step * i;
                }
            }
            return table;
        }

        [Fact]
        public void XyzToCmykThroughCallerTables()
        {
            double[,] identity = { { 1, 0, 0 }, { 0, 1, 0 }, { 0, 0, 1 } };
            // The table has 33 nodes per axis with 4 outputs. Entry n is node (n / 1089, n / 33 %
            // 33, n % 33), and its outputs are 7 times those indices, with K always 0.
            int[,] clut = new int[33 * 33 * 33, 4];
            for (int n = 0; n < clut.GetLength(0); n++)
            {
                clut[n, 0] = 7 * (n / 1089);
                clut[n, 1] = 7 * ((n / 33) % 33);
                clut[n, 2] = 7 * (n % 33);
            }
            int[,] input = Ramp(256, 3, 1);
            int[,] output = Ramp(256, 4, 1);
            double[] white = ReferenceWhite.GetReferenceValue(ReferenceWhite.ID_D50_2);
            double[] black = new double[3];

            // L = 100 lands on node 32, giving 224, and a = b = 0 land on node 16, giving 112. The
            // output ramp then divides by 255.
            double[] expectedWhite = { 224 / 255.0, 112 / 255.0, 112 / 255.0, 0 };
            Close(expectedWhite, Utils.XYZtoCMYK(white, ReferenceWhite.ID_D50_2, false, identity, input, clut, output), 1e-9);
            Close(expectedWhite, Utils.XYZtoCMYK(white, ReferenceWhite.ID_D50_2, true, identity, input, clut, output), 1e-9);
            // Without BPC, black has L = 0, so it maps to node 0 on the first axis.
            Close(new[] { 0, 112 / 255.0, 112 / 255.0, 0 }, Utils.XYZtoCMYK(black, D50, false, identity, input, clut, output), 1e-9);
            // With BPC black lands on L = 16: grid 16 * 0.32, times 7.
            Close(new[] { 35.84 / 255, 112 / 255.0, 112 / 255.0, 0 }, Utils.XYZtoCMYK(black, ReferenceWhite.Illuminant.D50, ReferenceWhite.Observer.CIE1931, true, identity, input, clut, output), 1e-9);
        }

        [Fact]
        public void CmykToXyzThroughCallerTables()
        {
            // The table has 9 nodes per axis for C, M, Y and K. Its outputs are 16-bit encoded Lab
            // values that are linear in the indices, so interpolation reproduces them exactly.
            int[,] clut = new int[9 * 9 * 9 * 9, 3];
            for (int n = 0; n < clut.GetLength(0); n++)
            {
                int c = n / 729, m = (n / 81) % 9, y = (n / 9) % 9, k = n % 9;
                clut[n, 0] = 65535 - 8000 * k;
                clut[n, 1] = 32768 + 1000 * c;
                clut[n, 2] = 32768 + 1000 * y - 1000 * m;
            }
            int[,] input = Ramp(256, 4, 257);
            double[] cmyk = { 0.2, 0.1, 0.4, 0.3 };

            // Grid (1.6, 0.8, 3.2, 2.4) decodes to this 16-bit Lab.
            double[] lab = { 100 * 46335 / 65535.0, 256 * 34368 / 65535.0 - 128, 256 * 35168 / 65535.0 - 128 };
            // Here L = 65535 - 8000 * 2.4 = 46335, a = 32768 + 1000 * 1.6 = 34368 and b = 32768 +
            // 1000 * 3.2 - 1000 * 0.8 = 35168.
            double[] xyz = Utils.CMYKtoXYZ(cmyk, D50, false, null, input, clut, null);
            Close(lab, Utils.XYZtoLAB(xyz, D50), 1e-6);

            // This is the relative Y of L = 16, since ((16 + 16) / 116) cubed.
            double y16 = Math.Pow(32 / 116.0, 3);
            double[] bpc = Utils.CMYKtoXYZ(cmyk, ReferenceWhite.ID_D50_2, true, null, input, clut, null);
            // BPC is expected to rescale so that XYZ at L = 16 goes to zero, then adapt from the
            // bare D50 triple to the ID_D50_2 white.
            Close(Utils.AdaptXYZ(xyz.Select((v, i) => (v - y16 * D50[i]) / (1 - y16)).ToArray(), D50, ReferenceWhite.GetReferenceValue(ReferenceWhite.ID_D50_2)), bpc, 1e-9);
        }

        [Fact]
        public void LutFilesDropFirstColumnAndTrailingRow()
        {
            string path = Path.GetTempFileName();
            // The current culture is saved because the test changes it below.
            CultureInfo culture = CultureInfo.CurrentCulture;
            try
            {
                // The first column of each row is dropped, and the trailing newline does not add a
                // row.
                File.WriteAllText(path, "0 1 2\n1 3 4\n");
                Assert.Equal(new int[,] { { 1, 2 }, { 3, 4 } }, Utils.LUTFileReadInt(path));
                File.WriteAllText(path, "0 0.5 1.25\n");
                Assert.Equal(new double[,] { { 0.5, 1.25 } }, Utils.LUTFileReadReal(path));
                CultureInfo comma = (CultureInfo)CultureInfo.InvariantCulture.Clone();
                comma.NumberFormat.NumberDecimalSeparator = ",";
                comma.NumberFormat.NumberGroupSeparator = ".";
                CultureInfo.CurrentCulture = comma;
                // With a comma as the decimal separator, "0.5" must still parse as 0.5, so parsing
                // must not depend on the current culture.
                Assert.Equal(new double[,] { { 0.5, 1.25 } }, Utils.LUTFileReadReal(path));
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
                File.Delete(path);
            }
        }

        [Fact]
        public void SpectralReflectanceToXyzAndSrgb()
        {
            short[] lambda = Enumerable.Range(0, 36).Select(i => (short)(380 + 10 * i)).ToArray();
            float[] white = Enumerable.Repeat(1.0f, 36).ToArray();
            // A perfect reflector must reproduce the D65 white to within 0.001.
            Close(ReferenceWhite.GetReferenceValue(ReferenceWhite.ID_D65_2), Utils.Spectral10ToXyz(lambda, white, ReferenceWhite.Illuminant.D65, ReferenceWhite.Observer.CIE1931), 0.001);
            Close(new double[3], Utils.Spectral10ToXyz(lambda, white, ReferenceWhite.ID_EMPTY), 0);
            float[] band = new float[36];
            band[18] = 1;
            // Band 18 is 560 nm. The Y weight table is indexed two entries ahead of the band
            // index, and Y is that weight divided by 100.
            Assert.Equal(SpectralWeightsXyz.WY_D65_2[20] / 100, Utils.Spectral10ToXyz(lambda, band, ReferenceWhite.ID_D65_2)[1], 12);
            // A flat 18 percent reflectance must give a neutral grey with equal bytes.
            Assert.Equal(new byte[] { 118, 118, 118 }, Utils.Spectral10ToSrgb(lambda, Enumerable.Repeat(0.18f, 36).ToArray()));
        }
    }
}
