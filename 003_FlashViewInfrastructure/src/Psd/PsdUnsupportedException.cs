namespace FlashView.Infrastructure.Psd;

/// <summary>
/// The decoder refused a file it can't handle; <see cref="Reason"/> says why.
/// </summary>
public sealed class PsdUnsupportedException : Exception
{
    /// <summary>
    /// The detail becomes the exception message, and the reason is kept for callers that branch on
    /// it.
    /// </summary>
    public PsdUnsupportedException(PsdUnsupportedReason reason, string detail)
        : base(detail) => Reason = reason;

    public PsdUnsupportedReason Reason { get; }
}
