namespace FlashView.Core.Raw;

/// <summary>
/// 3x3-Matrix fuer Farbraumwechsel in der RAW-Verarbeitung, angewandt auf
/// ein RGB-Tripel (Zeile mal Spalte).
/// </summary>
public readonly struct Mat3
{
    /// <summary>
    /// Row-major storage: _m10.._m12 form the second output row, so Apply computes M times the
    /// column vector (r, g, b).
    /// </summary>
    private readonly float _m00, _m01, _m02, _m10, _m11, _m12, _m20, _m21, _m22;

    /// <summary>
    /// Only indices 0..2 in each dimension are read; a smaller array throws, extra rows or columns
    /// are ignored.
    /// </summary>
    public Mat3(float[,] m)
    {
        _m00 = m[0, 0];
        _m01 = m[0, 1];
        _m02 = m[0, 2];
        _m10 = m[1, 0];
        _m11 = m[1, 1];
        _m12 = m[1, 2];
        _m20 = m[2, 0];
        _m21 = m[2, 1];
        _m22 = m[2, 2];
    }

    public (float, float, float) Apply(float r, float g, float b) => (
        _m00 * r + _m01 * g + _m02 * b,
        _m10 * r + _m11 * g + _m12 * b,
        _m20 * r + _m21 * g + _m22 * b);
}
