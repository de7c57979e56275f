using System;
using System.Linq;
using PeltaFen;

// A 36-band reflectance (380 to 730 nm in 10 nm steps) of a reddish sample, seen under D65 with
// the 2 degree observer: XYZ, Lab and sRGB, then the CIEDE2000 difference to a second colour.
short[] lambda = Enumerable.Range(0, 36).Select(i => (short)(380 + 10 * i)).ToArray();
float[] reflectance = lambda.Select(l => l < 580 ? 0.08f : 0.65f).ToArray();

ReferenceWhite.Illuminant illuminant = ReferenceWhite.GetIlluminantForString("D65");
ReferenceWhite.Observer observer = ReferenceWhite.GetObserverForString("2\u00b0");

double[] xyz = Utils.Spectral10ToXyz(lambda, reflectance, illuminant, observer);
double[] lab = Utils.XYZtoLAB(xyz, illuminant, observer);
byte[] srgb = Utils.Spectral10ToSrgb(lambda, reflectance);

Console.WriteLine($"Illuminant {ReferenceWhite.GetStringForIlluminant(illuminant)}, observer {ReferenceWhite.GetStringForObserver(observer)}");
Console.WriteLine($"XYZ  = {xyz[0]:F4} {xyz[1]:F4} {xyz[2]:F4}");
Console.WriteLine($"Lab  = {lab[0]:F2} {lab[1]:F2} {lab[2]:F2}");
Console.WriteLine($"sRGB = {srgb[0]} {srgb[1]} {srgb[2]}");

double[] other = Utils.XYZtoLAB(Utils.sRGBtoXYZ(new byte[] { 200, 60, 50 }, illuminant, observer), illuminant, observer);
Console.WriteLine($"Lab of sRGB (200, 60, 50) = {other[0]:F2} {other[1]:F2} {other[2]:F2}");
Console.WriteLine($"dE2000 = {Utils.deltaE00(lab, other):F4}, dE76 = {Utils.deltaE76(lab, other):F4}");
