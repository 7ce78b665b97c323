/*
 * Names three scan item kinds: folder, file, and folders discovered.
 */
namespace FlashView.Core.Abstractions
{
    public enum ScanItemKind { Folder, File, FoldersDiscovered }
}
