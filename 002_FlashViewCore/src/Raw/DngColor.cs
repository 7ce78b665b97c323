namespace FlashView.Core.Raw;

/// <summary>
/// Camera-to-sRGB matrices the DNG way: the colour temperature is found from the white balance,
/// the two calibration matrices (ColorMatrix1 under standard light A, ColorMatrix2 under D65) are
/// weighted by inverse temperature, and the interpolated XYZ-to-camera matrix is turned into a
/// matrix from white-balanced camera RGB to linear sRGB.
/// </summary>
public static class DngColor
{
    private const double KelvinA = 2856, KelvinD65 = 6504;

    /// <summary>
    /// The R6 Mark III's two matrices are that camera's published figures. They are not in the code:
    /// they could not be looked up here, and figures made up in their place would develop every file
    /// of that model with wrong colours. Until they are filled in, <see cref="RgbCamR6M3"/> fails.
    /// </summary>
    private static readonly double[,]? R6M3ColorMatrix1 = null, R6M3ColorMatrix2 = null;

    /// <summary>Linear sRGB to CIE XYZ (D65 white), IEC 61966-2-1.</summary>
    private static readonly double[,] SrgbToXyz =
    {
        { 0.4124564, 0.3575761, 0.1804375 },
        { 0.2126729, 0.7151522, 0.0721750 },
        { 0.0193339, 0.1191920, 0.9503041 },
    };

    private static readonly double[,] XyzToSrgb = Invert(SrgbToXyz);

    /// <summary>
    /// Camera-to-sRGB matrix of the R6 Mark III for the white balance whose red/blue neutral ratio
    /// (blue multiplier over red multiplier) is given; <paramref name="kelvin"/> is the colour
    /// temperature found for it. Throws <see cref="NotSupportedException"/> while the camera's
    /// matrices are not in the code.
    /// </summary>
    public static float[,] RgbCamR6M3(double redBlueRatio, out double kelvin)
    {
        if (R6M3ColorMatrix1 is null || R6M3ColorMatrix2 is null)
            throw new NotSupportedException(
                "The R6 Mark III colour matrices (ColorMatrix1/ColorMatrix2) are not in the code; files of this model cannot be developed.");
        return RgbCam(R6M3ColorMatrix1, R6M3ColorMatrix2, redBlueRatio, out kelvin);
    }

    /// <summary>
    /// Interpolates between <paramref name="colorMatrix1"/> (light A) and
    /// <paramref name="colorMatrix2"/> (D65) at the temperature whose Planckian white gives the
    /// camera neutral's red/blue ratio, and returns the matrix from white-balanced camera RGB to
    /// linear sRGB (rows sum to 1, so a neutral stays neutral).
    /// </summary>
    internal static float[,] RgbCam(double[,] colorMatrix1, double[,] colorMatrix2, double redBlueRatio, out double kelvin)
    {
        // The neutral's red/blue ratio falls as the light gets bluer, i.e. rises with mired;
        // bisection over mired across the range of the locus formula (25000 K .. 1667 K).
        double lo = 40, hi = 600;
        for (int i = 0; i < 50; i++)
        {
            double mid = (lo + hi) / 2;
            var cm = Blend(colorMatrix1, colorMatrix2, 1e6 / mid);
            var (x, y) = PlanckXy(1e6 / mid);
            var cam = Apply(cm, x / y, 1, (1 - x - y) / y);
            if (cam.Item1 / cam.Item3 < redBlueRatio) lo = mid; else hi = mid;
        }
        kelvin = 1e6 / ((lo + hi) / 2);

        // Camera from sRGB, each row normalised to 1 so that sRGB white is the camera neutral; its
        // inverse takes white-balanced camera RGB to sRGB.
        var camXyz = Blend(colorMatrix1, colorMatrix2, kelvin);
        var camRgb = new double[3, 3];
        for (int r = 0; r < 3; r++)
        {
            double sum = 0;
            for (int c = 0; c < 3; c++)
            {
                for (int k = 0; k < 3; k++) camRgb[r, c] += camXyz[r, k] * SrgbToXyz[k, c];
                sum += camRgb[r, c];
            }
            for (int c = 0; c < 3; c++) camRgb[r, c] /= sum;
        }
        var inv = Invert(camRgb);
        var m = new float[3, 3];
        for (int r = 0; r < 3; r++)
            for (int c = 0; c < 3; c++)
                m[r, c] = (float)inv[r, c];
        return m;
    }

    /// <summary>Linear sRGB of the Planckian white at <paramref name="kelvin"/>, at luminance 1.</summary>
    internal static (double R, double G, double B) PlanckSrgb(double kelvin)
    {
        var (x, y) = PlanckXy(kelvin);
        return Apply(XyzToSrgb, x / y, 1, (1 - x - y) / y);
    }

    /// <summary>
    /// The DNG weighting: linear in inverse temperature between the two calibration illuminants,
    /// held at the nearer matrix outside them.
    /// </summary>
    private static double[,] Blend(double[,] m1, double[,] m2, double kelvin)
    {
        double w = Math.Clamp((1 / kelvin - 1 / KelvinD65) / (1 / KelvinA - 1 / KelvinD65), 0, 1);
        var m = new double[3, 3];
        for (int r = 0; r < 3; r++)
            for (int c = 0; c < 3; c++)
                m[r, c] = w * m1[r, c] + (1 - w) * m2[r, c];
        return m;
    }

    /// <summary>CIE 1931 xy of the Planckian locus (cubic fit of Kim et al., 1667 K .. 25000 K).</summary>
    private static (double X, double Y) PlanckXy(double kelvin)
    {
        double t = Math.Clamp(kelvin, 1667, 25000);
        double t1 = 1e3 / t, t2 = t1 * t1, t3 = t2 * t1;
        double x = t <= 4000
            ? -0.2661239 * t3 - 0.2343589 * t2 + 0.8776956 * t1 + 0.179910
            : -3.0258469 * t3 + 2.1070379 * t2 + 0.2226347 * t1 + 0.240390;
        double y = t <= 2222
            ? -1.1063814 * x * x * x - 1.34811020 * x * x + 2.18555832 * x - 0.20219683
            : t <= 4000
                ? -0.9549476 * x * x * x - 1.37418593 * x * x + 2.09137015 * x - 0.16748867
                : 3.0817580 * x * x * x - 5.87338670 * x * x + 3.75112997 * x - 0.37001483;
        return (x, y);
    }

    private static (double, double, double) Apply(double[,] m, double a, double b, double c) => (
        m[0, 0] * a + m[0, 1] * b + m[0, 2] * c,
        m[1, 0] * a + m[1, 1] * b + m[1, 2] * c,
        m[2, 0] * a + m[2, 1] * b + m[2, 2] * c);

    private static double[,] Invert(double[,] m)
    {
        double det = m[0, 0] * (m[1, 1] * m[2, 2] - m[1, 2] * m[2, 1])
                   - m[0, 1] * (m[1, 0] * m[2, 2] - m[1, 2] * m[2, 0])
                   + m[0, 2] * (m[1, 0] * m[2, 1] - m[1, 1] * m[2, 0]);
        var inv = new double[3, 3];
        // Cofactor (r+1, c+1) times (r+2, c+2) minus ..., transposed: the adjugate over the determinant.
        for (int r = 0; r < 3; r++)
            for (int c = 0; c < 3; c++)
                inv[c, r] = (m[(r + 1) % 3, (c + 1) % 3] * m[(r + 2) % 3, (c + 2) % 3]
                           - m[(r + 1) % 3, (c + 2) % 3] * m[(r + 2) % 3, (c + 1) % 3]) / det;
        return inv;
    }
}
