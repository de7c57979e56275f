/*
 * Converts colour values between raw 16-bit readings, CIE XYZ, CIE Lab, linear RGB, 8-bit sRGB,
 * CMYK and spectral reflectance, with XYZ as the hub most paths pass through. Overloads that take
 * a reference id or an illuminant and observer pair resolve a white through ReferenceWhite and
 * forward to the overload that takes an XYZ white triple, where the conversion logic lives. RGB
 * paths build a primaries matrix and adapt between whites with a Bradford transform. CMYK paths
 * run Lab or CMYK through per-channel curves and an interpolated grid table, and LUTFileReadInt
 * and LUTFileReadReal parse whitespace-separated table files into arrays. Every method is static,
 * keeps no state, allocates its result per call and writes to none of the arrays passed in.
 */
using System;
using System.Globalization;
using System.IO;

namespace PeltaFen
{
    public class Utils
    {
        /// <summary>
        /// Maps a raw three-value reading to XYZ through a full second-order polynomial per output
        /// axis, each axis with its own ten coefficients packed as doubles in a byte array.
        /// </summary>
        public static double[] CalibrateXYZ(UInt16[] RawXYZ, byte[] xCbytes, byte[] yCbytes, byte[] zCbytes)
        {
            double[] xC = new double[10];
            double[] yC = new double[10];
            double[] zC = new double[10];
            double[] XYZo = new double[3];

            // Each coefficient array must hold at least 80 bytes; BitConverter reads the eight
            // bytes at offset i*8 in the machine's byte order, so coefficient i of every axis
            // comes from the same offset.
            for (int i = 0; i < 10; i++)
            {
                xC[i] = BitConverter.ToDouble(xCbytes, i * 8);
                yC[i] = BitConverter.ToDouble(yCbytes, i * 8);
                zC[i] = BitConverter.ToDouble(zCbytes, i * 8);
            }

            // Coefficients apply in the order X², XY, XZ, X, Y², YZ, Y, Z², Z, constant, where X,
            // Y, Z are the raw values. Each product starts with the double coefficient, so the
            // arithmetic runs in double; reordering a term so two raw values multiply first would
            // run it in int, where 65535*65535 exceeds int.MaxValue.
            XYZo[0] = xC[0] * RawXYZ[0] * RawXYZ[0] + xC[1] * RawXYZ[0] * RawXYZ[1] + xC[2] * RawXYZ[0] * RawXYZ[2] + xC[3] * RawXYZ[0] + xC[4] * RawXYZ[1] * RawXYZ[1] + xC[5] * RawXYZ[1] * RawXYZ[2] + xC[6] * RawXYZ[1] + xC[7] * RawXYZ[2] * RawXYZ[2] + xC[8] * RawXYZ[2] + xC[9];
            XYZo[1] = yC[0] * RawXYZ[0] * RawXYZ[0] + yC[1] * RawXYZ[0] * RawXYZ[1] + yC[2] * RawXYZ[0] * RawXYZ[2] + yC[3] * RawXYZ[0] + yC[4] * RawXYZ[1] * RawXYZ[1] + yC[5] * RawXYZ[1] * RawXYZ[2] + yC[6] * RawXYZ[1] + yC[7] * RawXYZ[2] * RawXYZ[2] + yC[8] * RawXYZ[2] + yC[9];
            XYZo[2] = zC[0] * RawXYZ[0] * RawXYZ[0] + zC[1] * RawXYZ[0] * RawXYZ[1] + zC[2] * RawXYZ[0] * RawXYZ[2] + zC[3] * RawXYZ[0] + zC[4] * RawXYZ[1] * RawXYZ[1] + zC[5] * RawXYZ[1] * RawXYZ[2] + zC[6] * RawXYZ[1] + zC[7] * RawXYZ[2] * RawXYZ[2] + zC[8] * RawXYZ[2] + zC[9];

            return XYZo;
        }

        /// <summary>
        /// Resolves the reference white from its id and forwards to the overload taking an XYZ
        /// white.
        /// </summary>
        public static double[] XYZtoLAB(double[] XYZ, int ReferenceId)
        {
            return XYZtoLAB(XYZ, ReferenceWhite.GetReferenceValue(ReferenceId));
        }

        public static double[] XYZtoLAB(double[] XYZ, ReferenceWhite.Illuminant IlluminantIn, ReferenceWhite.Observer ObserverIn)
        {
            return XYZtoLAB(XYZ, ReferenceWhite.GetReferenceValue(IlluminantIn, ObserverIn));
        }

        /// <summary>
        /// Converts XYZ to Lab relative to the white XYZref using the CIE piecewise cube-root
        /// function; only the ratio XYZ/XYZref is used, so both must share a scale, e.g. both with
        /// white Y = 1 or both with Y = 100.
        /// </summary>
        public static double[] XYZtoLAB(double[] XYZ, double[] XYZref)
        {
            // CIE constants: eps = (6/29)³ ≈ 0.008856 and kappa ≈ 903.3; at V = eps both branches
            // give 24/116, so f is continuous.
            double eps = 216.0 / 24389.0;
            double kappa = 24389.0 / 27.0;
            double[] f = new double[3];
            double[] V = new double[3];
            double[] Output = new double[3];

            for (int i = 0; i < 3; i++)
            {
                // A zero component in XYZref gives an infinite or NaN ratio rather than an
                // exception, since this is double division.
                V[i] = XYZ[i] / XYZref[i];

                // Ratios at or below eps take the linear branch, e.g. Y/Yn = 0.001 gives f =
                // (903.3*0.001 + 16)/116 ≈ 0.1457 and so L ≈ 0.90.
                if (V[i] > eps)
                {
                    f[i] = Math.Pow((V[i]), 1.0 / 3.0);
                }
                else
                {
                    f[i] = (kappa * V[i] + 16) / 116;
                }
            }

            // L depends only on the Y ratio, a on X against Y and b on Y against Z; XYZ equal to
            // XYZref gives f = 1 on every axis and Lab (100, 0, 0).
            Output[0] = 116 * f[1] - 16;
            Output[1] = 500 * (f[0] - f[1]);
            Output[2] = 200 * (f[1] - f[2]);
            return Output;
        }

        public static double[] LABtoXYZ(double[] Lab, int ReferenceId)
        {
            return LABtoXYZ(Lab, ReferenceWhite.GetReferenceValue(ReferenceId));
        }

        public static double[] LABtoXYZ(double[] Lab, ReferenceWhite.Illuminant IlluminantIn, ReferenceWhite.Observer ObserverIn)
        {
            return LABtoXYZ(Lab, ReferenceWhite.GetReferenceValue(IlluminantIn, ObserverIn));
        }

        /// <summary>
        /// Inverts XYZtoLAB: it rebuilds the three f values from L, a and b, undoes the cube-root
        /// function per axis and multiplies by the white XYZref, so a round trip with the same
        /// white returns the input up to rounding.
        /// </summary>
        public static double[] LABtoXYZ(double[] Lab, double[] XYZref)
        {
            double eps = 216.0 / 24389.0;
            double kappa = 24389.0 / 27.0;

            double [] Out = new double[3];

            // fy comes from L alone; fx adds a/500 and fz subtracts b/200, mirroring the 500 and
            // 200 factors of the forward conversion.
            double fy = (Lab[0] + 16)/116.0;
            double fz = fy - Lab[2]/200;
            double fx = Lab[1]/500 + fy;
	        
            double xr;
	        if (Math.Pow(fx,3)>eps)
            { 
                xr = Math.Pow(fx,3);
            }
	        else
            {
                xr = (116 * fx -16)/kappa;
            }
	        double yr;
	        // kappa*eps is exactly 8, the L at which the forward branches meet, so testing L picks
	        // the same branch as testing fy³ against eps; e.g. L = 50 gives fy = 66/116 and yr ≈
	        // 0.1842.
	        if (Lab[0]>kappa*eps)
            {
                yr = Math.Pow(fy,3);
            }
	        else
            {
                yr = Lab[0]/kappa;
            }
	        double zr;
	        if (Math.Pow(fz,3)>eps)
            {
                zr = Math.Pow(fz,3);
            }
	        else
            {
                zr = (116*fz - 16)/kappa;
            }
	        // The ratios become absolute values on the white's scale; with XYZref Y = 1, L = 100
	        // returns Y = 1.
	        Out[0] = xr * XYZref[0];
	        Out[1] = yr * XYZref[1];
	        Out[2] = zr * XYZref[2];
	        return Out;
        }

        /// <summary>
        /// CIE 1976 colour difference: the straight-line distance in Lab, e.g. (50, 0, 0) against
        /// (53, 4, 0) gives sqrt(9 + 16) = 5. The result is symmetric and zero for equal inputs.
        /// </summary>
        public static double deltaE76(double[] Lab1, double[] Lab2)
        {
            double Out = 0;
            for (int x=0; x<3; x++)
            {
                Out += Math.Pow(Lab2[x]-Lab1[x],2);
            }
            return Math.Sqrt(Out);
        }

        /// <summary>
        /// CIEDE2000 colour difference with all three K weighting factors at 1. It rescales a by G,
        /// recomputes chroma and hue from the adjusted values, takes lightness, chroma and hue
        /// differences, divides each by its weighting function and adds the rotation term coupling
        /// chroma and hue. Angles are radians throughout; constants written in degrees go through
        /// DEGtoRAD.
        /// </summary>
        public static double deltaE00(double[] Lab1, double[] Lab2)
        {
            double pi = Math.PI;
            double Ksubl = 1.0;
            double Ksubc = 1.0;
            double Ksubh = 1.0;
            double L = (Lab1[0] + Lab2[0]) / 2;
            double C1 = Math.Sqrt(Math.Pow(Lab1[1], 2) + Math.Pow(Lab1[2], 2));
            double C2 = Math.Sqrt(Math.Pow(Lab2[1], 2) + Math.Pow(Lab2[2], 2));
            double C = (C1 + C2) / 2;
            // G approaches 0 at high mean chroma and 0.5 as mean chroma approaches 0, so
            // near-neutral colours get a stretched by up to 1.5; 25⁷ is the CIEDE2000 constant
            // setting where this change happens.
            double G = (1 - Math.Sqrt((Math.Pow(C, 7)) / (Math.Pow(C, 7) + Math.Pow(25, 7)))) / 2;
            double a1d = Lab1[1] * (1 + G);
            double a2d = Lab2[1] * (1 + G);
            double C1d = Math.Sqrt(Math.Pow(a1d, 2) + Math.Pow(Lab1[2], 2));
            double C2d = Math.Sqrt(Math.Pow(a2d, 2) + Math.Pow(Lab2[2], 2));
            double Cd = (C1d + C2d) / 2;
            // Atan2 returns (-π, π]; adding 2π to negatives moves the hue into [0, 2π). For a = b
            // = 0 Atan2 gives 0, so neutral colours get hue 0.
            double h1d_raw = Math.Atan2(Lab1[2], a1d);
            double h1d;
            if (h1d_raw < 0)
            {
                h1d = h1d_raw + 2 * pi;
            }
            else
            {
                h1d = h1d_raw;
            }
            double h2d_raw = Math.Atan2(Lab2[2], a2d);
            double h2d;
            if (h2d_raw < 0)
            {
                h2d = h2d_raw + 2 * pi;
            }
            else
            {
                h2d = h2d_raw;
            }

            double deltahd;
            double Hd;

            // Hues more than half a turn apart are measured the short way round. In degree terms,
            // h1 = 350 and h2 = 10 differ by 340 and h2 < h1, so the hue difference becomes 10 -
            // 350 + 360 = 20 and the mean becomes 180 + 180 = 360.
            if (Math.Abs(h1d - h2d) > pi)
            {
                Hd = (h1d + h2d) / 2 + pi;
                
                if (h2d > h1d)
                {
                    deltahd = h2d - h1d - 2 * pi;
                }
                else
                {
                    deltahd = h2d - h1d + 2 * pi;
                }
                
            }
            else
            {
                Hd = (h1d + h2d) / 2;
                deltahd = h2d - h1d;
            }
            // T weights the hue term by mean hue through four cosine harmonics; cosine is
            // periodic, so a mean hue at or past 2π from the wrap branch gives the same T as that
            // value minus 2π.
            double T = 1 - 0.17 * Math.Cos(Hd - DEGtoRAD(30)) + 0.24 * Math.Cos(2 * Hd) + 0.32 * Math.Cos(3 * Hd + DEGtoRAD(6)) - 0.2 * Math.Cos(4 * Hd - DEGtoRAD(63));
            double deltald = Lab2[0] - Lab1[0];
            double deltacd = C2d - C1d;
            // The hue difference becomes a distance in chroma units, 2·sqrt(C1'·C2')·sin(Δh'/2);
            // if either chroma is zero this term is zero whatever the hues.
            double deltaHd = 2 * Math.Sqrt(C1d * C2d) * Math.Sin(deltahd / 2);
            double SL = 1 + 0.015 * Math.Pow(L - 50, 2) / Math.Sqrt(20 + Math.Pow(L - 50, 2));
            double SC = 1 + 0.045 * Cd;
            double SH = 1 + 0.015 * Cd * T;

            // deltatheta is a Gaussian of mean hue in degrees, centred on 275 with width 25 and
            // peak 30, then converted to radians for the sine below.
            double deltatheta = 30 * Math.Exp(-1 * Math.Pow((RADtoDEG(Hd) - 275) / 25, 2));

            deltatheta = DEGtoRAD(deltatheta);

            // RC tends to 2 at high mean chroma and to 0 for neutrals, so RT vanishes for grey
            // pairs.
            double RC = 2 * Math.Sqrt(Math.Pow(Cd, 7) / (Math.Pow(Cd, 7) + Math.Pow(25, 7)));
            double RT = -1 * RC * Math.Sin(2 * deltatheta);

            // The last term multiplies the weighted chroma and hue differences by RT; with the K
            // factors at 1 the S functions alone scale each difference.
            return Math.Sqrt(Math.Pow(deltald / (Ksubl * SL), 2) + Math.Pow(deltacd / (Ksubc * SC), 2) + Math.Pow(deltaHd / (Ksubh * SH), 2) + RT * (deltacd / (Ksubc * SC)) * (deltaHd / (Ksubh * SH)));

        }

        public static double RADtoDEG(double rads)
        {
            return (rads / Math.PI) * 180;
        }

        public static double DEGtoRAD(double deg)
        {
            return deg * Math.PI / 180;
        }

        /// <summary>
        /// Inverts a 3x3 matrix by the adjugate: each Out[j, i] receives the signed cofactor of
        /// M1[i, j], so Out already holds the transposed cofactor matrix before the division by the
        /// determinant. For the identity, diagonal cofactors are 1, the rest 0, and Det is 1.
        /// </summary>
        public static double[,] MInv_3_3(double[,] M1)
        {
            double Det;
            double[,] Out = new double[3, 3];
            Out[0, 0] = M1[1, 1] * M1[2, 2] - M1[1, 2] * M1[2, 1];
            Out[1, 0] = -1 * (M1[1, 0] * M1[2, 2] - M1[1, 2] * M1[2, 0]);
            Out[2, 0] = M1[1, 0] * M1[2, 1] - M1[1, 1] * M1[2, 0];

            Out[0, 1] = -1 * (M1[0, 1] * M1[2, 2] - M1[0, 2] * M1[2, 1]);
            Out[1, 1] = M1[0, 0] * M1[2, 2] - M1[0, 2] * M1[2, 0];
            Out[2, 1] = -1 * (M1[0, 0] * M1[2, 1] - M1[0, 1] * M1[2, 0]);

            Out[0, 2] = M1[0, 1] * M1[1, 2] - M1[0, 2] * M1[1, 1];
            Out[1, 2] = -1 * (M1[0, 0] * M1[1, 2] - M1[0, 2] * M1[1, 0]);
            Out[2, 2] = M1[0, 0] * M1[1, 1] - M1[0, 1] * M1[1, 0];

            // The determinant is the first-row expansion, M1[0, j] times cofactor C0j, which sits
            // in Out[j, 0]. A singular matrix gives Det = 0, and the division fills Out with
            // infinities or NaN instead of throwing.
            Det = M1[0, 0] * Out[0, 0] + M1[0, 1] * Out[1, 0] + M1[0, 2] * Out[2, 0];

            for (int i = 0; i < 3; i++)
            {
                for (int j = 0; j < 3; j++)
                {
                    Out[i, j] = Out[i, j] / Det;
                }
            }
            return Out;
        }

        /// <summary>
        /// Multiplies M by V. The result has V's length and dots rows 0 up to that length of M with
        /// V, so M needs at least as many rows as V has entries.
        /// </summary>
        public static double[] MatrixVectorProduct(double[,] M, double[] V)
        {
            int d = V.GetLength(0);
            double[] R = new double[d];

            // When M's column count differs from V's length the loop is skipped and a zero vector
            // of V's length is returned, with no error.
            if (M.GetLength(1) == d)
            {
                for (int i = 0; i < d; i++)
                {
                    R[i] = 0;
                    for (int k = 0; k < d; k++)
                    {
                        R[i] += M[i, k] * V[k];
                    }
                }
            }
            return R;
        }

        /// <summary>
        /// Plain 3x3 product R = M1·M2; factor order matters for the Bradford composition below.
        /// </summary>
        public static double[,] MMult_3_3(double[,] M1, double[,] M2)
        {

            double[,] R = new double[3, 3];
            for (int i = 0; i < 3; i++)
            {
                for (int j = 0; j < 3; j++)
                {
                    R[i, j] = 0;
                    for (int k = 0; k < 3; k++)
                    {
                        R[i, j] += M1[i, k] * M2[k, j];
                    }
                }
            }
            return R;
        }

        /// <summary>
        /// Builds the Bradford adaptation matrix from white RefIn to white RefOut: both whites go
        /// into Bradford cone space through b, a diagonal matrix of their per-channel ratios
        /// rescales that space, and the inverse of b returns to XYZ. Applied to a column vector, b
        /// acts first, then DRatio, then b⁻¹.
        /// </summary>
        public static double[,] BradfordTransform(double[] RefIn, double[] RefOut)
        {
            double[,] b = {
                            { 0.8951,  0.2664, -0.1614},
                            {-0.7502,  1.7135,  0.0367},
			                { 0.0389, -0.0685,  1.0296}
                        };

            double[,] DRatio = new double[3, 3];
            double[] LMSw = MatrixVectorProduct(b, RefIn);
            double[] LMSd = MatrixVectorProduct(b, RefOut);

            for (int i = 0; i < 3; i++)
            {
                // Only the diagonal is set; new arrays start at zero, so off-diagonal entries stay
                // 0. If RefIn equals RefOut every ratio is 1 and the transform is the identity up
                // to rounding.
                DRatio[i, i] = LMSd[i] / LMSw[i];
            }
            return MMult_3_3(MMult_3_3(MInv_3_3(b), DRatio), b);
        }

        public static double[] AdaptXYZ(double[] XYZIn, int ReferenceIdIn, int ReferenceIdOut)
        {
            return AdaptXYZ(XYZIn, ReferenceWhite.GetReferenceValue(ReferenceIdIn), ReferenceWhite.GetReferenceValue(ReferenceIdOut));
        }

        public static double[] AdaptXYZ(double[] XYZIn, ReferenceWhite.Illuminant IlluminantIn, ReferenceWhite.Observer ObserverIn, ReferenceWhite.Illuminant IlluminantOut, ReferenceWhite.Observer ObserverOut)
        {
            return AdaptXYZ(XYZIn, ReferenceWhite.GetReferenceValue(IlluminantIn, ObserverIn), ReferenceWhite.GetReferenceValue(IlluminantOut, ObserverOut));
        }

        /// <summary>
        /// Adapts one XYZ triple from white RefIn to white RefOut. The ratios carry the whites'
        /// relative scale: RefIn with Y = 100 and RefOut with Y = 1 makes the output 100 times
        /// smaller, so both whites need the same scale for a pure adaptation.
        /// </summary>
        public static double[] AdaptXYZ(double[] XYZIn, double[] RefIn, double[] RefOut)
        {
            return MatrixVectorProduct(BradfordTransform(RefIn, RefOut), XYZIn);
        }

        /// <summary>
        /// Returns chromaticity x and y, each component over X + Y + Z; (1, 1, 1) gives (1/3, 1/3),
        /// and an all-zero triple gives NaN.
        /// </summary>
        public static double[] XYZChromaticity(double[] XYZ)
        {
            return new double[2] { XYZ[0] / (XYZ[0] + XYZ[1] + XYZ[2]), XYZ[1] / (XYZ[0] + XYZ[1] + XYZ[2]) };
        }

        /// <summary>
        /// Builds the linear RGB-to-XYZ matrix from xy chromaticities of three primaries and a
        /// white. Each primary becomes an XYZ column with Y = 1, then the columns are scaled so RGB
        /// (1, 1, 1) maps to the white with Y = 1. Every y coordinate passed in must be non-zero.
        /// </summary>
        public static double[,] RGBMatrix(double[] R, double[] G, double[] B, double[] W)
        {
            double[,] Out = new double[3, 3];
            double[,] Primaries = new double[3, 3];
            double[] WhiteXYZ = new double[3];

            // Column j holds primary j as (x/y, 1, (1-x-y)/y); e.g. the sRGB red (0.64, 0.33)
            // gives (1.939, 1, 0.0909).
            Primaries[0, 0] = R[0] / R[1];
            Primaries[1, 0] = 1;
            Primaries[2, 0] = (1 - R[0] - R[1]) / R[1];
            Primaries[0, 1] = G[0] / G[1];
            Primaries[1, 1] = 1;
            Primaries[2, 1] = (1 - G[0] - G[1]) / G[1];
            Primaries[0, 2] = B[0] / B[1];
            Primaries[1, 2] = 1;
            Primaries[2, 2] = (1 - B[0] - B[1]) / B[1];

            WhiteXYZ[0] = W[0] / W[1];
            WhiteXYZ[1] = 1;
            WhiteXYZ[2] = (1 - W[0] - W[1]) / W[1];

            // Solving Primaries·Scale = WhiteXYZ gives how much of each primary column makes up
            // the white, which fixes each column's luminance; Out is then Primaries·diag(Scale).
            double[] Scale = MatrixVectorProduct(MInv_3_3(Primaries), WhiteXYZ);

            for (int i = 0; i < 3; i++)
            {
                for (int j = 0; j < 3; j++)
                {
                    Out[i, j] = Scale[j] * Primaries[i, j];
                }
            }
            return Out;

        }

        public static double[] XYZtoRGB(double[] XYZIn, int ReferenceIdIn, double[] Rp, double[] Gp, double[] Bp, double[] Wp)
        {
            return XYZtoRGB(XYZIn, ReferenceWhite.GetReferenceValue(ReferenceIdIn), Rp, Gp, Bp, Wp);
        }

        public static double[] XYZtoRGB(double[] XYZIn, ReferenceWhite.Illuminant IlluminantIn, ReferenceWhite.Observer ObserverIn, double[] Rp, double[] Gp, double[] Bp, double[] Wp)
        {
            return XYZtoRGB(XYZIn, ReferenceWhite.GetReferenceValue(IlluminantIn, ObserverIn), Rp, Gp, Bp, Wp);
        }

        /// <summary>
        /// Converts XYZ under white RefIn to linear RGB for the space given by xy pairs Rp, Gp, Bp
        /// and Wp. The result is neither gamma-encoded nor clamped, so out-of-gamut colours give
        /// components below 0 or above 1.
        /// </summary>
        public static double[] XYZtoRGB(double[] XYZIn, double[] RefIn, double[] Rp, double[] Gp, double[] Bp, double[] Wp)
        {
            double[] WhiteXYZ = new double[3];

            // The space's white is rebuilt from its chromaticity with Y = 1, so RefIn needs Y = 1
            // too for the adaptation to leave luminance unchanged.
            WhiteXYZ[0] = Wp[0] / Wp[1];
            WhiteXYZ[1] = 1;
            WhiteXYZ[2] = (1 - Wp[0] - Wp[1]) / Wp[1];

            double[] XYZ1 = AdaptXYZ(XYZIn, RefIn, WhiteXYZ);

            // Inverting the RGB-to-XYZ matrix gives the XYZ-to-RGB direction; the matrix is
            // rebuilt and inverted on every call.
            return MatrixVectorProduct(MInv_3_3(RGBMatrix(Rp, Gp, Bp, Wp)), XYZ1);
        }

        public static double[] RGBtoXYZ(double[] RGBIn, double[] Rp, double[] Gp, double[] Bp, double[] Wp, int ReferenceIdOut)
        {
            return RGBtoXYZ(RGBIn, Rp, Gp, Bp, Wp, ReferenceWhite.GetReferenceValue(ReferenceIdOut));
        }

        public static double[] RGBtoXYZ(double[] RGBIn, double[] Rp, double[] Gp, double[] Bp, double[] Wp, ReferenceWhite.Illuminant IlluminantOut, ReferenceWhite.Observer ObserverOut)
        {
            return RGBtoXYZ(RGBIn, Rp, Gp, Bp, Wp, ReferenceWhite.GetReferenceValue(IlluminantOut, ObserverOut));
        }

        /// <summary>
        /// Reverse of XYZtoRGB: linear RGB goes through the primaries matrix into XYZ relative to
        /// the space's Y = 1 white, then Bradford adaptation moves it to RefOut. RGBIn is taken as
        /// linear; no gamma decoding happens here.
        /// </summary>
        public static double[] RGBtoXYZ(double[] RGBIn, double[] Rp, double[] Gp, double[] Bp, double[] Wp, double[] RefOut)
        {
            double[] WhiteXYZ = new double[3];

            WhiteXYZ[0] = Wp[0] / Wp[1];
            WhiteXYZ[1] = 1;
            WhiteXYZ[2] = (1 - Wp[0] - Wp[1]) / Wp[1];

            return AdaptXYZ(MatrixVectorProduct(RGBMatrix(Rp, Gp, Bp, Wp), RGBIn), WhiteXYZ, RefOut);

        }

        public static byte[] XYZto_sRGB(double[] XYZIn, int ReferenceIdOut)
        {
            return XYZto_sRGB(XYZIn, ReferenceWhite.GetReferenceValue(ReferenceIdOut));
        }

        public static byte[] XYZto_sRGB(double[] XYZIn, ReferenceWhite.Illuminant IlluminantIn, ReferenceWhite.Observer ObserverIn)
        {
            return XYZto_sRGB(XYZIn, ReferenceWhite.GetReferenceValue(IlluminantIn, ObserverIn));
        }

        /// <summary>
        /// Encodes XYZ under white RefIn as 8-bit sRGB: fixed sRGB primaries with the ID_D65_2
        /// reference as white, linear conversion through XYZtoRGB, then per channel the sRGB
        /// transfer curve, rounding and clamping.
        /// </summary>
        public static byte[] XYZto_sRGB(double[] XYZIn, double[] RefIn)
        {
            byte[] RGBOut = new byte[3];
            double[] Rp = { 0.64, 0.33 };
            double[] Gp = { 0.3, 0.6 };
            double[] Bp = { 0.15, 0.06 };
            // Only the chromaticity of this white is used, through XYZChromaticity, so its
            // absolute scale does not matter here.
            double[] Wp = ReferenceWhite.GetReferenceValue(ReferenceWhite.ID_D65_2);

            double[] RGB = XYZtoRGB(XYZIn, RefIn, Rp, Gp, Bp, XYZChromaticity(Wp));

            for (int i = 0; i < 3; i++)
            {
                // Linear values above 0.0031308 take the power curve, the rest the straight
                // segment; e.g. 0.5 becomes 1.055·0.5^(1/2.4) − 0.055 ≈ 0.7354.
                if (RGB[i] > 0.0031308)
                {
                    RGB[i] = 1.055 * Math.Pow(RGB[i], 1 / 2.4) - 0.055;
                }
                else
                {
                    RGB[i] = 12.92 * RGB[i];
                }

                // Adding 0.5 before the truncating byte cast rounds to nearest: 0.7354·255 + 0.5 ≈
                // 188.02 gives 188. The clamp holds out-of-gamut values, including negatives from
                // the straight segment, inside 0..255 so the cast gets an in-range value.
                RGB[i] = (255 * RGB[i] + 0.5);
                RGB[i] = (RGB[i] < 0) ? 0 : (RGB[i] > 255) ? 255 : RGB[i];
                RGBOut[i] = (byte)RGB[i];
            }
            return RGBOut;
        }

        public static double[] sRGBtoXYZ(byte[] sRGB, int ReferenceIdOut)
        {
            return sRGBtoXYZ(sRGB, ReferenceWhite.GetReferenceValue(ReferenceIdOut));
        }

        public static double[] sRGBtoXYZ(byte[] sRGB, ReferenceWhite.Illuminant IlluminantIn, ReferenceWhite.Observer ObserverIn)
        {
            return sRGBtoXYZ(sRGB, ReferenceWhite.GetReferenceValue(IlluminantIn, ObserverIn));
        }


        /// <summary>
        /// Decodes 8-bit sRGB to XYZ under white RefOut: each byte is scaled to 0..1, the transfer
        /// curve is undone to linear light, and RGBtoXYZ applies the sRGB primaries and adapts from
        /// the ID_D65_2 white to RefOut.
        /// </summary>
        public static double[] sRGBtoXYZ(byte[] sRGB, double[] RefOut)
        {
            double[] RGB = new double[3];
            double[] Rp = { 0.64, 0.33 };
            double[] Gp = { 0.3, 0.6 };
            double[] Bp = { 0.15, 0.06 };
            double[] Wp = ReferenceWhite.GetReferenceValue(ReferenceWhite.ID_D65_2);

            for (int i = 0; i < 3; i++)
            {
                RGB[i] = sRGB[i] / 255.0;

                // Bytes up to 10 fall on the straight segment (10/255 ≈ 0.0392), higher bytes on
                // the power curve; e.g. 128 gives ((0.50196 + 0.055)/1.055)^2.4 ≈ 0.2159.
                if (RGB[i] > 0.04045)
                {

                    RGB[i] = Math.Pow(((RGB[i] + 0.055) / 1.055), 2.4);
                }
                else
                {
                    RGB[i] = RGB[i] / 12.92;
                }

            }
            return RGBtoXYZ(RGB, Rp, Gp, Bp, XYZChromaticity(Wp), RefOut);
        }

        /// <summary>
        /// Flattens a 3D grid index with z varying fastest; xm does not enter the result. With all
        /// sizes 33, as XYZtoCMYK passes them, (1, 2, 3) gives 3 + 2·33 + 1·33·33 = 1158.
        /// </summary>
        public static int i3Dto1D(int x, int y, int z, int xm, int ym, int zm)
        {
            return z + y * ym + x * ym * zm;
        }

        /// <summary>
        /// Flattens a 4D grid index with k varying fastest; km does not enter the result. With all
        /// sizes 9, as CMYKtoXYZ passes them, the index is k + 9y + 81m + 729c, e.g. (1, 0, 0, 2)
        /// gives 731.
        /// </summary>
        public static int i4Dto1D(int c, int m, int y, int k, int cm, int mm, int ym, int km)
        {
            return k + y * cm + m * cm * ym + c * cm * mm * ym;
        }

        public static double[] XYZtoCMYK(double[] XYZIn, int ReferenceIdIn, Boolean BPC, double[,] M, int[,] Input, int[,] CLUT, int[,] Output)
        {
            return XYZtoCMYK(XYZIn, ReferenceWhite.GetReferenceValue(ReferenceIdIn), BPC, M, Input, CLUT, Output);
        }

        public static double[] XYZtoCMYK(double[] XYZIn, ReferenceWhite.Illuminant IlluminantIn, ReferenceWhite.Observer ObserverIn, Boolean BPC, double[,] M, int[,] Input, int[,] CLUT, int[,] Output)
        {
            return XYZtoCMYK(XYZIn, ReferenceWhite.GetReferenceValue(IlluminantIn, ObserverIn), BPC, M, Input, CLUT, Output);
        }

        /// <summary>
        /// Converts XYZ to CMYK in 0..1 through table data: adapt to D50, optionally apply the BPC
        /// blend, convert to Lab, multiply by M, encode to 0..255, pass through the Input curves,
        /// interpolate trilinearly in a 33-point-per-axis CLUT with four outputs, pass through the
        /// Output curves and divide by 255.
        /// </summary>
        public static double[] XYZtoCMYK(double[] XYZIn, double[] RefIn, Boolean BPC, double[,] M, int[,] Input, int[,] CLUT, int[,] Output)
        {
            double[] CMYKOut = new double[4];

            // From CIE 1931 2° Standard Observer & D50
            double[] Lab_K = { 16, 0, 0 };
            double[] White = { 0.9642, 1, 0.82491 };

            // Every later step works relative to the D50 White with Y = 1, so RefIn must share
            // that Y = 1 scale.
            double[] XYZD50 = AdaptXYZ(XYZIn, RefIn, White);
            double[] Lab;

            int x;  int y;  int z;
            double dx;  double dy;  double dz;
            int xy1; int xy2; int xy3; int xy4; int xy5;
            int xy6; int xy7; int xy8;

            // Check to see if BPC is true
            if (BPC)
            {

                double[] XYZ_K = new double[3];
                // Lab_K has L = 16, above 8, so its Y relative to White is (32/116)³ ≈ 0.0210.
                double[] XYZ_W = LABtoXYZ(Lab_K, White);

                // Each component is blended as XYZ·ax + White·(1 − ax); for any ax this leaves
                // White itself unchanged and moves every other colour along the line towards or
                // away from it, by a factor set from the Y values of XYZ_W and XYZ_K.
                double ax = (1 - XYZ_W[1]) / (1 - XYZ_K[1]);
                double bx = 1 - ax;

                for (int i = 0; i < 3; i++)
                {
                    XYZD50[i] = XYZD50[i] * ax + bx * White[i];
                }

                
            }

            Lab = XYZtoLAB(XYZD50, White);

            // M must have three columns; otherwise MatrixVectorProduct returns Lab as all zeros.
            Lab = MatrixVectorProduct(M, Lab);

            //Clamp Input Array
            Lab[0] = (Lab[0] < 0) ? 0 : (Lab[0] > 100) ? 100 : Lab[0];
            // L is clamped to 0..100 and scaled to 0..255; a and b are clamped to −128..128 and
            // mapped by 255·(v + 128)/256, so −128 → 0, 0 → 127.5 and 128 → 255. Each channel thus
            // becomes a fractional row index within 0..255.
            Lab[0] = 255 * Lab[0] / 100;
            Lab[1] = (Lab[1] < -128) ? -128 : (Lab[1] > 128) ? 128 : Lab[1];
            Lab[1] = 255 * (Lab[1] + 128) / 256;
            Lab[2] = (Lab[2] < -128) ? -128 : (Lab[2] > 128) ? 128 : Lab[2];
            Lab[2] = 255 * (Lab[2] + 128) / 256;

            #region InputMapping

            for (int i = 0; i < 3; i++)
            {
                // Each channel reads its Input column by linear interpolation between the floor
                // and ceiling rows; e.g. 127.5 blends rows 127 and 128 equally, and a whole value
                // uses one row because d is 0. Input needs at least 256 rows and 3 columns.
                int f = (int)Math.Floor(Lab[i]);
                int c = (int)Math.Ceiling(Lab[i]);
                double d = Lab[i] - f;
                Lab[i] = Input[f, i] * (1 - d) + Input[c, i] * d;
                // The curve output is rescaled so 255 becomes 32, the last point of a 33-point
                // grid axis; Input values outside 0..255 give coordinates outside the grid.
                Lab[i] =  (Lab[i]) * 32 / 255;
            }

            // Floor and ceiling coordinates bracket the point on each axis, and dx, dy, dz are its
            // fractional position between them, each in [0, 1).
            x = (int)Math.Floor(Lab[0]);
            y = (int)Math.Floor(Lab[1]);
            z = (int)Math.Floor(Lab[2]);

            int xc = (int)Math.Ceiling(Lab[0]);
            int yc = (int)Math.Ceiling(Lab[1]);
            int zc = (int)Math.Ceiling(Lab[2]);

            dx = Lab[0] - x;
            dy = Lab[1] - y;
            dz = Lab[2] - z;

            // The eight corners of the enclosing cell as CLUT row numbers: x toggles in the lowest
            // position of the numbering, y in the next and z in the highest.
            xy1 = i3Dto1D(x, y, z, 33, 33, 33);
            xy2 = i3Dto1D(xc, y, z, 33, 33, 33);
            xy3 = i3Dto1D(x, yc, z, 33, 33, 33);
            xy4 = i3Dto1D(xc, yc, z, 33, 33, 33);
            xy5 = i3Dto1D(x, y, zc, 33, 33, 33);
            xy6 = i3Dto1D(xc, y, zc, 33, 33, 33);
            xy7 = i3Dto1D(x, yc, zc, 33, 33, 33);
            xy8 = i3Dto1D(xc, yc, zc, 33, 33, 33);

            #endregion

            double[] clutOut = new double[4];

            // Trilinear interpolation for each of the four CLUT columns: four cell edges are
            // blended along x, the resulting pairs along y, and the last pair along z. On a whole
            // coordinate floor and ceiling coincide, so that axis adds no blending.
            for (int i = 0; i < 4; i++)
            {
                double xyInterp = (CLUT[xy1, i] * (1 - dx) + CLUT[xy2, i] * dx);
                double xyzInterp = (CLUT[xy3, i] * (1 - dx) + CLUT[xy4, i] * dx);
                double xyInterpc = (CLUT[xy5, i] * (1 - dx) + CLUT[xy6, i] * dx);
                double xyzInterpc = (CLUT[xy7, i] * (1 - dx) + CLUT[xy8, i] * dx);

                double xyMatrix = xyInterp * (1 - dy) + xyzInterp * dy;
                double xyMatrixc = xyInterpc * (1 - dy) + xyzInterpc * dy;

                clutOut[i] = xyMatrix * (1 - dz) + xyMatrixc * dz;
            }

            #region OutputMapping

            for (int i = 0; i < 4; i++)
            {
                // Each interpolated CLUT value is a fractional row index into Output, read the
                // same way as the Input curves, so CLUT values must lie within Output's rows and
                // Output needs four columns; the division by 255 gives 0..1.
                int f = (int)Math.Floor(clutOut[i]);
                int c = (int)Math.Ceiling(clutOut[i]);
                double d = clutOut[i] - f;
                CMYKOut[i] = Output[f, i] * (1 - d) + Output[c, i] * d;
                CMYKOut[i] = CMYKOut[i] / 255;
            }
            #endregion

            

            return CMYKOut;
        }

        public static double[] CMYKtoXYZ(double[] CMYKIn, int ReferenceIdOut, Boolean BPC, double[,] M, int[,] Input, int[,] CLUT, int[,] Output)
        {
            return CMYKtoXYZ(CMYKIn, ReferenceWhite.GetReferenceValue(ReferenceIdOut), BPC, M, Input, CLUT, Output);
        }

        public static double[] CMYKtoXYZ(double[] CMYKIn, ReferenceWhite.Illuminant IlluminantIn, ReferenceWhite.Observer ObserverIn, Boolean BPC, double[,] M, int[,] Input, int[,] CLUT, int[,] Output)
        {
            return CMYKtoXYZ(CMYKIn, ReferenceWhite.GetReferenceValue(IlluminantIn, ObserverIn), BPC, M, Input, CLUT, Output);
        }

        /// <summary>
        /// Converts CMYK in 0..1 to XYZ under white RefOut: per-channel Input curves, interpolation
        /// over the 16 corners of a cell in a 9-point-per-axis four-dimensional CLUT giving encoded
        /// Lab, decoding and conversion to XYZ against D50, an optional BPC blend, and adaptation
        /// from D50 to RefOut.
        /// </summary>
        public static double[] CMYKtoXYZ(double[] CMYKIn, double[] RefOut, Boolean BPC, double[,] M, int[,] Input, int[,] CLUT, int[,] Output)
        {
            double[] CMYK = new double[4];

            #region InputMapping

            // From CIE 1931 2° Standard Observer & D50
            double[] Lab_K = { 16, 0, 0 };
            double[] White = { 0.9642, 1, 0.82491 };

            int x;  int y;  int z; int l;
            double dx;  double dy;  double dz; double dzz;
            int xy1; int xy2; int xy3; int xy4; int xy5; int xy6; int xy7; int xy8;
            int xy12;int xy22;int xy32;int xy42;int xy52;int xy62;int xy72;int xy82;

            for (int i = 0; i < 4; i++)
            {
                // Components in 0..1 become fractional rows 0..255 of Input, so Input needs at
                // least 256 rows and 4 columns; values outside 0..1 index outside the table.
                CMYK[i] = 255 * CMYKIn[i];
                int f = (int)Math.Floor(CMYK[i]);
                int c = (int)Math.Ceiling(CMYK[i]);
                double d = CMYK[i] - f;
                CMYK[i] = Input[f, i] * (1 - d) + Input[c, i] * d;
                // The curve output is rescaled so 65535 becomes 8, the last point of a 9-point
                // grid axis; e.g. 32767.5 gives 4.
                CMYK[i] =  (CMYK[i]) * 8 / 65535  ;
            }

            x = (int)Math.Floor(CMYK[0]);
            y = (int)Math.Floor(CMYK[1]);
            z = (int)Math.Floor(CMYK[2]);
            l = (int)Math.Floor(CMYK[3]);

            int xc = (int)Math.Ceiling(CMYK[0]);
            int yc = (int)Math.Ceiling(CMYK[1]);
            int zc = (int)Math.Ceiling(CMYK[2]);
            int lc = (int)Math.Ceiling(CMYK[3]);

            dx = CMYK[0] - x;
            dy = CMYK[1] - y;
            dz = CMYK[2] - z;
            dzz = CMYK[3] - l;

            // The sixteen corners of the enclosing 4D cell: the first eight use the floor K
            // coordinate l, the second eight the ceiling lc, each set covering the same C, M and Y
            // corners.
            xy1 = i4Dto1D(x, y, z, l, 9, 9, 9, 9);
            xy2 = i4Dto1D(xc, y, z, l, 9, 9, 9, 9);
            xy3 = i4Dto1D(x, yc, z, l, 9, 9, 9, 9);
            xy4 = i4Dto1D(xc, yc, z, l, 9, 9, 9, 9);
            xy5 = i4Dto1D(x, y, zc, l, 9, 9, 9, 9);
            xy6 = i4Dto1D(xc, y, zc, l, 9, 9, 9, 9);
            xy7 = i4Dto1D(x, yc, zc, l, 9, 9, 9, 9);
            xy8 = i4Dto1D(xc, yc, zc, l, 9, 9, 9, 9);
            xy12 = i4Dto1D(x, y, z, lc, 9, 9, 9, 9);
            xy22 = i4Dto1D(xc, y, z, lc, 9, 9, 9, 9);
            xy32 = i4Dto1D(x, yc, z, lc, 9, 9, 9, 9);
            xy42 = i4Dto1D(xc, yc, z, lc, 9, 9, 9, 9);
            xy52 = i4Dto1D(x, y, zc, lc, 9, 9, 9, 9);
            xy62 = i4Dto1D(xc, y, zc, lc, 9, 9, 9, 9);
            xy72 = i4Dto1D(x, yc, zc, lc, 9, 9, 9, 9);
            xy82 = i4Dto1D(xc, yc, zc, lc, 9, 9, 9, 9);

            #endregion   

            // Quadrilinear interpolation for the three Lab columns of CLUT: blend along C by dx,
            // then M by dy, then Y by dz at both K levels, and finally along K by dzz. Results
            // overwrite the first three CMYK entries, which are no longer needed as coordinates.
            for (int i = 0; i < 3; i++)
            {
                double xyInterp = CLUT[xy1, i] * (1 - dx) + CLUT[xy2, i] * dx;
                double xyInterp2 = CLUT[xy5, i] * (1 - dx) + CLUT[xy6, i] * dx;
                double xyzInterp = CLUT[xy3, i] * (1 - dx) + CLUT[xy4, i] * dx;
                double xyzInterp2 = CLUT[xy7, i] * (1 - dx) + CLUT[xy8, i] * dx;

                double xyInterpc = CLUT[xy12, i] * (1 - dx) + CLUT[xy22, i] * dx;
                double xyInterpc2 = CLUT[xy52, i] * (1 - dx) + CLUT[xy62, i] * dx;
                double xyzInterpc = CLUT[xy32, i] * (1 - dx) + CLUT[xy42, i] * dx;
                double xyzInterpc2 = CLUT[xy72, i] * (1 - dx) + CLUT[xy82, i] * dx;

                double xyMatrix = xyInterp * (1 - dy) + xyzInterp * dy;
                double xyMatrix2 = xyInterp2 * (1 - dy) + xyzInterp2 * dy;
                double xyMatrixc = xyInterpc * (1 - dy) + xyzInterpc * dy;
                double xyMatrixc2 = xyInterpc2 * (1 - dy) + xyzInterpc2 * dy;

                double matrix = xyMatrix * (1 - dz) + xyMatrix2 * dz;
                double matrixc = xyMatrixc * (1 - dz) + xyMatrixc2 * dz;
                
                CMYK[i] = matrix*(1-dzz) + matrixc*dzz;
            }

            #region OutputMapping

            // The CLUT gives Lab encoded in 0..65535: L = 100·v/65535 and a, b = 256·v/65535 −
            // 128, so v = 32768 gives a ≈ 0.002 and v = 65535 gives 128.
            CMYK[0] = 100 * CMYK[0] / 65535;
            CMYK[1] = 256 * CMYK[1] / 65535 - 128;
            CMYK[2] = 256 * CMYK[2] / 65535 - 128;

            // Passing the four-entry array works because LABtoXYZ reads only its first three
            // entries.
            double[] XYZ = LABtoXYZ(CMYK, White);

            // Check to see if BPC is true
            if (BPC)
            {

                double[] XYZ_K = new double[3];
                double[] XYZ_W = LABtoXYZ(Lab_K, White);

                // This factor is the reciprocal of the one in XYZtoCMYK for the same XYZ_W and
                // XYZ_K, so this blend undoes the forward blend, and White again stays fixed.
                double ax = (1 - XYZ_K[1]) / (1 - XYZ_W[1]);
                double bx = 1 - ax;

                for (int i = 0; i < 3; i++)
                {
                    XYZ[i] = XYZ[i] * ax + bx * White[i];
                }


            }

            // RefOut needs White's Y = 1 scale for the adaptation to keep luminance, as with
            // AdaptXYZ.
            XYZ = AdaptXYZ(XYZ, White, RefOut);

            #endregion

            return XYZ;
        }

        public static int[,] LUTFileReadInt(string fileName)
        {
            string text = File.ReadAllText(fileName);

            int g = 0;
            int h = 0;
            int splitsize = 0;

            // First pass: rows counts the segments after splitting on '\n', and cols is the
            // largest token count on any line. Splitting on single spaces counts the empty tokens
            // between repeated spaces as columns; Trim removes a trailing '\r'.
            foreach (string line in text.Split('\n'))
            {
                h = 0;
                foreach (string val in line.Trim().Split(' '))
                {
                    h++;
                    if (h > splitsize)
                        splitsize = h;
                }
                g++;
            }

            int rows = g;
            int cols = splitsize;

            // The temporary table holds every token; the result is one row and one column smaller.
            // An empty file gives one empty segment, rows = cols = 1 and a 0x0 result.
            int[,] tempTable = new int[rows, cols];
            int[,] outTable = new int[rows - 1, cols - 1];

            g = 0;
            h = 0;

            foreach (string line in text.Split('\n'))
            {
                h = 0;
                foreach (string val in line.Trim().Split(' '))
                {
                    // Cells past the end of a short line stay 0, and tokens that fail to parse
                    // also store 0 because TryParse writes 0 on failure; no error is reported.
                    int.TryParse(val.Trim(), out tempTable[g, h]);
                    h++;
                }
                g++;
            }

            g = 0;
            h = 0;

            // Output cell (g, h) is file cell (g, h + 1), so the first token on each line never
            // reaches the result.
            for (g = 0; g < rows - 1; g++)
            {
                for (h = 0; h < cols - 1; h++)
                {
                    outTable[g, h] = tempTable[g, h + 1];
                }
            }

            return outTable;

        }

        /// <summary>
        /// Same layout and rules as LUTFileReadInt, parsing doubles instead of ints.
        /// </summary>
        public static double[,] LUTFileReadReal(string fileName)
        {
            string text = File.ReadAllText(fileName);

            int g = 0;
            int h = 0;
            int splitsize = 0;

            foreach (string line in text.Split('\n'))
            {
                h = 0;
                foreach (string val in line.Trim().Split(' '))
                {
                    h++;
                    if (h > splitsize)
                        splitsize = h;
                }
                g++;
            }

            int rows = g;
            int cols = splitsize;

            double[,] tempTable = new double[rows, cols];
            double[,] outTable = new double[rows - 1, cols - 1];

            g = 0;
            h = 0;

            foreach (string line in text.Split('\n'))
            {
                h = 0;
                // With AllowThousands and the invariant culture a comma counts as a group
                // separator, so 1,000.5 parses as 1000.5.
                foreach (string val in line.Trim().Split(' '))
                {
                    // Table files use a point as the decimal separator on every machine.
                    double.TryParse(val.Trim(), NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out tempTable[g, h]);
                    h++;
                }
                g++;
            }

            g = 0;
            h = 0;

            for (g = 0; g < rows - 1; g++)
            {
                for (h = 0; h < cols - 1; h++)
                {
                    outTable[g, h] = tempTable[g, h + 1];
                }
            }

            return outTable;

        }

        /// <summary>
        /// Maps the illuminant and observer pair to its reference id and forwards. MarshalAs
        /// affects only interop marshalling, where the array travels as a pointer to 36 elements;
        /// managed callers can pass any length.
        /// </summary>
        public static double[] Spectral10ToXyz(short[] lambda,
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPArray, SizeConst = 36)] float[] reflectance,
            ReferenceWhite.Illuminant illuminant, ReferenceWhite.Observer observer)
        {
            return Spectral10ToXyz(lambda, reflectance, ReferenceWhite.GetReferenceId(illuminant, observer));
        }
        /// <summary>
        /// Integrates reflectance samples against precomputed weight tables for the chosen
        /// reference: each weight times its matching sample is summed per axis, and the sums are
        /// divided by 100.
        /// </summary>
        public static double[] Spectral10ToXyz(short[] lambda, 
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPArray, SizeConst = 36)] float[] reflectance, int referenceId)
        {
            
            double[] WX;
            double[] WY;
            double[] WZ;

            // Each listed id selects its X, Y and Z weight tables; any other id returns a zero
            // triple rather than an error.
            switch(referenceId)
            {
                case ReferenceWhite.ID_A_2: WX = SpectralWeightsXyz.WX_A_2; WY = SpectralWeightsXyz.WY_A_2; WZ = SpectralWeightsXyz.WZ_A_2; break;
                case ReferenceWhite.ID_A_10: WX = SpectralWeightsXyz.WX_A_10; WY = SpectralWeightsXyz.WY_A_10; WZ = SpectralWeightsXyz.WZ_A_10; break;
                case ReferenceWhite.ID_C_2: WX = SpectralWeightsXyz.WX_C_2; WY = SpectralWeightsXyz.WY_C_2; WZ = SpectralWeightsXyz.WZ_C_2; break;
                case ReferenceWhite.ID_C_10: WX = SpectralWeightsXyz.WX_C_10; WY = SpectralWeightsXyz.WY_C_10; WZ = SpectralWeightsXyz.WZ_C_10; break;
                case ReferenceWhite.ID_D50_2: WX = SpectralWeightsXyz.WX_D50_2; WY = SpectralWeightsXyz.WY_D50_2; WZ = SpectralWeightsXyz.WZ_D50_2; break;
                case ReferenceWhite.ID_D50_10: WX = SpectralWeightsXyz.WX_D50_10; WY = SpectralWeightsXyz.WY_D50_10; WZ = SpectralWeightsXyz.WZ_D50_10; break;
                case ReferenceWhite.ID_D55_2: WX = SpectralWeightsXyz.WX_D55_2; WY = SpectralWeightsXyz.WY_D55_2; WZ = SpectralWeightsXyz.WZ_D55_2; break;
                case ReferenceWhite.ID_D55_10: WX = SpectralWeightsXyz.WX_D55_10; WY = SpectralWeightsXyz.WY_D55_10; WZ = SpectralWeightsXyz.WZ_D55_10; break;
                case ReferenceWhite.ID_D65_2: WX = SpectralWeightsXyz.WX_D65_2; WY = SpectralWeightsXyz.WY_D65_2; WZ = SpectralWeightsXyz.WZ_D65_2; break;
                case ReferenceWhite.ID_D65_10: WX = SpectralWeightsXyz.WX_D65_10; WY = SpectralWeightsXyz.WY_D65_10; WZ = SpectralWeightsXyz.WZ_D65_10; break;
                case ReferenceWhite.ID_D75_2: WX = SpectralWeightsXyz.WX_D75_2; WY = SpectralWeightsXyz.WY_D75_2; WZ = SpectralWeightsXyz.WZ_D75_2; break;
                case ReferenceWhite.ID_D75_10: WX = SpectralWeightsXyz.WX_D75_10; WY = SpectralWeightsXyz.WY_D75_10; WZ = SpectralWeightsXyz.WZ_D75_10; break;
                case ReferenceWhite.ID_F2_2: WX = SpectralWeightsXyz.WX_F2_2; WY = SpectralWeightsXyz.WY_F2_2; WZ = SpectralWeightsXyz.WZ_F2_2; break;
                case ReferenceWhite.ID_F2_10: WX = SpectralWeightsXyz.WX_F2_10; WY = SpectralWeightsXyz.WY_F2_10; WZ = SpectralWeightsXyz.WZ_F2_10; break;
                case ReferenceWhite.ID_F7_2: WX = SpectralWeightsXyz.WX_F7_2; WY = SpectralWeightsXyz.WY_F7_2; WZ = SpectralWeightsXyz.WZ_F7_2; break;
                case ReferenceWhite.ID_F7_10: WX = SpectralWeightsXyz.WX_F7_10; WY = SpectralWeightsXyz.WY_F7_10; WZ = SpectralWeightsXyz.WZ_F7_10; break;
                case ReferenceWhite.ID_F11_2: WX = SpectralWeightsXyz.WX_F11_2; WY = SpectralWeightsXyz.WY_F11_2; WZ = SpectralWeightsXyz.WZ_F11_2; break;
                case ReferenceWhite.ID_F11_10: WX = SpectralWeightsXyz.WX_F11_10; WY = SpectralWeightsXyz.WY_F11_10; WZ = SpectralWeightsXyz.WZ_F11_10; break;
                default: return new double[3];
            }

            // offset counts intervals from the first measured wavelength lambda[0] to MIN_LAMBDA,
            // so weight i pairs with sample i + offset; a reading starting one interval below
            // MIN_LAMBDA gives offset 1. Integer division truncates toward zero, so lambda[0]
            // needs to sit on the same interval grid.
            int offset = (SpectralWeightsXyz.MIN_LAMBDA - lambda[0]) / SpectralWeightsXyz.LAMBDA_INTERVAL;
            double[] XYZOut = new double[3];

            for (int i = 0; i < SpectralWeightsXyz.COUNT; i++)
            {
                // Weights beyond the measured range reuse the first or last sample instead of
                // indexing out of bounds; the clamp uses lambda.Length, so reflectance must be at
                // least that long.
                int n = i + offset < 0 ? 0 : i + offset > lambda.Length - 1 ? lambda.Length - 1 : i + offset;
                XYZOut[0] += WX[i] * reflectance[n];
                XYZOut[1] += WY[i] * reflectance[n];
                XYZOut[2] += WZ[i] * reflectance[n];
            }


            for (int i = 0; i < 3; i++)
            {
                // With reflectance 1 at every sample, Y equals the sum of WY divided by 100, so
                // the weight tables set the output scale.
                XYZOut[i] = XYZOut[i] / 100;
            }
            
            

            return XYZOut;
        }

        /// <summary>
        /// Spectral reflectance to 8-bit sRGB: integrates with the ID_D65_2 weights and passes the
        /// result to XYZto_sRGB with the same ID_D65_2 reference as source white.
        /// </summary>
        public static byte[] Spectral10ToSrgb(short[] lambda, 
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPArray, SizeConst = 36)] float[] reflectance)
        {
            return XYZto_sRGB(Spectral10ToXyz(lambda, reflectance, ReferenceWhite.ID_D65_2), ReferenceWhite.GetReferenceValue(ReferenceWhite.ID_D65_2));
        }
    }
}
