/*
 * Starts a folder scan, optionally recursive, and returns a scan session rather than results.
 */
namespace FlashView.Core.Abstractions;

public interface IIncrementalScanner
{
    IScanSession Scan(string rootPath, bool recursive);
}
