/*
 * Checks that ReferenceWhite turns illuminant and observer names into enum values and back, pairs
 * them into ID constants and looks up white-point XYZ triples. It also checks that unrecognised
 * names fall back to none, an empty string, ID_EMPTY and a zero triple.
 */
using PeltaFen;
using Xunit;

namespace PeltaFen.Tests
{
    public class ReferenceWhiteTests
    {
        [Fact]
        public void NamesMapToEnumsIdsAndWhites()
        {
            ReferenceWhite.Illuminant illuminant = ReferenceWhite.GetIlluminantForString("D65");
            ReferenceWhite.Observer observer = ReferenceWhite.GetObserverForString("2\u00b0");
            Assert.Equal("D65", ReferenceWhite.GetStringForIlluminant(illuminant));
            Assert.Equal("2\u00b0", ReferenceWhite.GetStringForObserver(observer));
            Assert.Equal(ReferenceWhite.ID_D65_2, ReferenceWhite.GetReferenceId(illuminant, observer));
            Assert.Equal(new double[] { 0.95047, 1.0, 1.08883 }, ReferenceWhite.GetReferenceValue(illuminant, observer));

            Assert.Equal(ReferenceWhite.Observer.CIE1964, ReferenceWhite.GetObserverForString("CIE1964"));
            Assert.Equal(ReferenceWhite.ID_F11_10, ReferenceWhite.GetReferenceId(ReferenceWhite.Illuminant.F11, ReferenceWhite.Observer.CIE1964));
            // An unset observer paired with illuminant A is expected to resolve to the 10 degree
            // ID, not to ID_EMPTY.
            Assert.Equal(ReferenceWhite.ID_A_10, ReferenceWhite.GetReferenceId(ReferenceWhite.Illuminant.A, ReferenceWhite.Observer.none));
        }

        [Fact]
        public void UnknownNamesGiveNoneEmptyIdAndZeros()
        {
            // Lowercase "d65" is not accepted, so the name lookup must be case-sensitive.
            ReferenceWhite.Illuminant illuminant = ReferenceWhite.GetIlluminantForString("d65");
            Assert.Equal(ReferenceWhite.Illuminant.none, illuminant);
            Assert.Equal("", ReferenceWhite.GetStringForIlluminant(illuminant));
            Assert.Equal(ReferenceWhite.Observer.none, ReferenceWhite.GetObserverForString("CIE"));
            // A none illuminant gives ID_EMPTY even when the observer is valid.
            Assert.Equal(ReferenceWhite.ID_EMPTY, ReferenceWhite.GetReferenceId(illuminant, ReferenceWhite.Observer.CIE1931));
            Assert.Equal(new double[3], ReferenceWhite.GetReferenceValue(illuminant, ReferenceWhite.Observer.CIE1931));
        }
    }
}
