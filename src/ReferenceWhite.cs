/*
 * Converts CIE standard illuminants and observers to and from short display strings, and looks up
 * reference white tristimulus values (X, Y, Z, with Y scaled to 1.0) for each illuminant and
 * observer pair. A lookup runs in two steps: GetReferenceId folds an illuminant and observer into
 * an integer id, and GetReferenceValue(Int32) maps that id to a newly allocated three-element
 * array. An unknown illuminant yields ID_EMPTY, and that id yields a zero-filled array rather than
 * an exception. The string converters are separate from the lookup, but their enum results can be
 * passed straight into it.
 */
using System;
namespace PeltaFen
{
    /// <summary>
    /// To determine reference white points of the CIE chromaticity diagram.
    /// To support Y scale setting and chromatic adaptation in the color space conversions.
    /// </summary>
	public class ReferenceWhite
	{
        /// <summary>
        /// Ids come in pairs per illuminant, in enum order: the even id is the 2° observer and the
        /// odd id is the 10° one. For every shown value, id equals 2 × (illuminant − 1), plus 1 for
        /// the 10° observer. For example, D65 (5) gives 8 for 2° and 9 for 10°.
        /// </summary>
        public const Int32 ID_A_2 = 0;
        public const Int32 ID_A_10 = 1;
        public const Int32 ID_C_2 = 2;
        public const Int32 ID_C_10 = 3;
        public const Int32 ID_D50_2 = 4;
        public const Int32 ID_D50_10 = 5;
        public const Int32 ID_D55_2 = 6;
        public const Int32 ID_D55_10 = 7;
        public const Int32 ID_D65_2 = 8;
        public const Int32 ID_D65_10 = 9;
        public const Int32 ID_D75_2 = 10;
        public const Int32 ID_D75_10 = 11;
        public const Int32 ID_F2_2 = 12;
        public const Int32 ID_F2_10 = 13;
        public const Int32 ID_F7_2 = 14;
        public const Int32 ID_F7_10 = 15;
        public const Int32 ID_F11_2 = 16;
        public const Int32 ID_F11_10 = 17;
        /// <summary>
        /// GetReferenceId returns this for none or any unlisted illuminant, and it falls through to
        /// the default case of GetReferenceValue(Int32).
        /// </summary>
        public const Int32 ID_EMPTY = 65535;

        public enum Illuminant
        {
            none = 0,
            A = 1,
            C = 2,
            D50 = 3,
            D55 = 4,
            D65 = 5,
            D75 = 6,
            F2 = 7,
            F7 = 8,
            F11 = 9
        }

        public enum Observer
        {
            none = 0,
            CIE1931 = 1, //2 degree
            /// <summary>
            /// The values are 1 and 4, not consecutive. GetReferenceId only tests for CIE1931, so
            /// CIE1964, none, or any other value selects the 10° entry.
            /// </summary>
            CIE1964 = 4  //10 degree
        }

        /// <summary>
        /// The output round-trips through GetIlluminantForString. none and undefined enum values
        /// produce an empty string.
        /// </summary>
        public static String GetStringForIlluminant(Illuminant illuminant)
        {
            switch (illuminant)
            {
                case Illuminant.A:
                    return "A";
                case Illuminant.C:
                    return "C";
                case Illuminant.D50:
                    return "D50";
                case Illuminant.D55:
                    return "D55";
                case Illuminant.D65:
                    return "D65";
                case Illuminant.D75:
                    return  "D75";
                case Illuminant.F2:
                    return  "F2";
                case Illuminant.F7:
                    return  "F7";
                case Illuminant.F11:
                    return  "F11";
                default:
                    return "";
            }
        }

        /// <summary>
        /// Matching uses String.Equals on the argument, so it is exact and case-sensitive: "d65" or
        /// " D65" gives none. A null argument throws before any comparison.
        /// </summary>
        public static Illuminant GetIlluminantForString(String illuminantString)
        {
            if (illuminantString.Equals("A"))
            {
                return Illuminant.A;
            }
            else if (illuminantString.Equals("C"))
            {
                return Illuminant.C;
            }
            else if (illuminantString.Equals("D50"))
            {
                return Illuminant.D50;
            }
            else if (illuminantString.Equals("D55"))
            {
                return Illuminant.D55;
            }
            else if (illuminantString.Equals("D65"))
            {
                return Illuminant.D65;
            }
            else if (illuminantString.Equals("D75"))
            {
                return Illuminant.D75;
            }
            else if (illuminantString.Equals("F2"))
            {
                return Illuminant.F2;
            }
            else if (illuminantString.Equals("F7"))
            {
                return Illuminant.F7;
            }
            else if (illuminantString.Equals("F11"))
            {
                return Illuminant.F11;
            }
            else
            {
                return Illuminant.none;
            }

        }

        public static String GetStringForObserver(Observer observer)
        {
            switch (observer)
            {
                case Observer.CIE1931:
                    // U+00B0 is the degree sign, so the result is "2°".
                    return "2\u00b0"; //2°
                case Observer.CIE1964:
                    return "10\u00b0"; //10°
                default:
                    return "";
            }
        }

        /// <summary>
        /// Matching is by substring, and the "2"/"1931" test runs first, so any text containing the
        /// digit 2 becomes CIE1931 even if it also contains "10". "10°" and "1964" contain no 2, so
        /// they reach the second test. Both strings from GetStringForObserver therefore round-trip.
        /// A null argument throws.
        /// </summary>
        public static Observer GetObserverForString(String observerString)
        {
            if (observerString.Contains("2") || observerString.Contains("1931"))
            {
                return Observer.CIE1931;
            }
            else if (observerString.Contains("10") || observerString.Contains("1964"))
            {
                return Observer.CIE1964;
            }
            else
            {
                return Observer.none;
            }
        }

        /// <summary>
        /// Each case picks the 2° id only for CIE1931 and otherwise the 10° id. For example, (D50,
        /// CIE1964) gives ID_D50_10, which is 5, and (D50, none) also gives 5.
        /// </summary>
        public static Int32 GetReferenceId(Illuminant illuminant, Observer observer)
        {
            switch (illuminant)
            {
                case Illuminant.A:
                    return (observer == Observer.CIE1931) ? ID_A_2 : ID_A_10;
                case Illuminant.C:
                    return (observer == Observer.CIE1931) ? ID_C_2 : ID_C_10;
                case Illuminant.D50:
                    return (observer == Observer.CIE1931) ? ID_D50_2 : ID_D50_10;
                case Illuminant.D55:
                    return (observer == Observer.CIE1931) ? ID_D55_2 : ID_D55_10;
                case Illuminant.D65:
                    return (observer == Observer.CIE1931) ? ID_D65_2 : ID_D65_10;
                case Illuminant.D75:
                    return (observer == Observer.CIE1931) ? ID_D75_2 : ID_D75_10;
                case Illuminant.F2:
                    return (observer == Observer.CIE1931) ? ID_F2_2 : ID_F2_10;
                case Illuminant.F7:
                    return (observer == Observer.CIE1931) ? ID_F7_2 : ID_F7_10;
                case Illuminant.F11:
                    return (observer == Observer.CIE1931) ? ID_F11_2 : ID_F11_10;
                default:
                    return ID_EMPTY;
            }
        }

        /// <summary>
        /// Each call allocates a new array, so a caller can change its copy without affecting later
        /// lookups. Every entry holds X, Y, Z with Y at 1.0, so X and Z are relative to unit
        /// luminance. For example, ID_D65_2 (8) gives {0.95047, 1.0, 1.08883}.
        /// </summary>
        public static double[] GetReferenceValue(Int32 id)
        {
            switch (id)
            {
                case ID_A_2:
                    return new double[]{1.098500, 1.000000, 0.355850};
                case ID_A_10:
                    return new double[]{1.111440, 1.000000, 0.352000};
                case ID_C_2:
                    return new double[]{0.980740, 1.000000, 1.182320};
                case ID_C_10:
                    return new double[]{0.972850, 1.000000, 1.161450};
                case ID_D50_2:
                    return new double[]{0.964220, 1.000000, 0.825210};
                case ID_D50_10:
                    return new double[]{0.967200, 1.000000, 0.814270};
                case ID_D55_2:
                    return new double[]{0.956820, 1.000000, 0.921490};
                case ID_D55_10:
                    return new double[]{0.957990, 1.000000, 0.909260};
                case ID_D65_2:
                    return new double[]{0.950470, 1.000000, 1.088830};
                case ID_D65_10:
                    return new double[]{0.948110, 1.000000, 1.073040};
                case ID_D75_2:
                    return new double[]{0.949720, 1.000000, 1.226380};
                case ID_D75_10:
                    return new double[]{0.944160, 1.000000, 1.206410};
                case ID_F2_2:
                    return new double[]{0.991860, 1.000000, 0.673930};
                case ID_F2_10:
                    return new double[]{1.032790, 1.000000, 0.690270};
                case ID_F7_2:
                    return new double[]{0.950410, 1.000000, 1.087470};
                case ID_F7_10:
                    return new double[]{0.957920, 1.000000, 1.076860};
                case ID_F11_2:
                    return new double[]{1.009620, 1.000000, 0.643500};
                case ID_F11_10:
                    return new double[]{1.038630, 1.000000, 0.656070};
                default:
                    // A new double[3] holds 0.0 in each element. An unrecognised id, including
                    // ID_EMPTY, therefore yields {0, 0, 0} without any error.
                    return new double[3];
            }
        }

        /// <summary>
        /// Combines both lookups. For example, (D65, CIE1931) gives id 8 and then the D65 2°
        /// triple, while (none, any observer) gives ID_EMPTY and then the zero array.
        /// </summary>
        public static double[] GetReferenceValue(Illuminant illuminant, Observer observer)
        {
            return GetReferenceValue(GetReferenceId(illuminant, observer));
        }
	}
}
