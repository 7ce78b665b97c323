/*
 * Streams image entries for a folder, optionally including its subfolders. A private iterator
 * walks the directories depth-first with an explicit stack and yields file paths, skipping any
 * folder that cannot be opened. ScanAsync filters those paths by extension and reads size,
 * last-write time and cloud-only attributes into ImageEntry objects, which it yields
 * asynchronously. Both enumeration option sets skip hidden and system entries, and folders whose
 * names start with a dot are never entered. Cancellation is checked once per directory and once
 * per file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using FlashView.Core.Abstractions;
using FlashView.Core.Domain;
using FlashView.Core.Navigation;

namespace FlashView.Infrastructure.FileSystem;

public sealed class FolderScanner : IFolderScanner
{
    // Offline | RecallOnOpen | RecallOnDataAccess: Dateien, die nur in der Cloud liegen.
    private const FileAttributes CloudOnlyMask = FileAttributes.Offline | (FileAttributes)0x00040000 | (FileAttributes)0x00400000;

    /// <summary>
    /// Uses an explicit stack instead of recursion, so deep trees do not deepen the call stack. A
    /// directory's files are yielded before its subfolders are pushed, and the stack is
    /// last-in-first-out, so subfolders A then B are visited B first.
    /// </summary>
    private static IEnumerable<string> EnumerateFiles(
        string root,
        bool recursive,
        EnumerationOptions fileOpts,
        EnumerationOptions dirOpts,
        CancellationToken ct)
    {
        var stack = new Stack<string>();
        stack.Push(root);
        while (stack.Count > 0)
        {
            ct.ThrowIfCancellationRequested();
            var dir = stack.Pop();

            IEnumerable<string> files;
            try
            {
                // A directory that cannot be opened is skipped, and the walk carries on with the
                // rest of the stack.
                files = Directory.EnumerateFiles(dir, "*", fileOpts);
            }
            catch (IOException)
            {
                continue;
            }
            catch (UnauthorizedAccessException)
            {
                continue;
            }

            foreach (var file in files)
            {
                yield return file;
            }

            // In a non-recursive scan nothing but the root is ever pushed, so only the root's own
            // files come out.
            if (!recursive)
            {
                continue;
            }

            IEnumerable<string> subdirs;
            try
            {
                subdirs = Directory.EnumerateDirectories(dir, "*", dirOpts);
            }
            catch (IOException)
            {
                continue;
            }
            catch (UnauthorizedAccessException)
            {
                continue;
            }

            foreach (var sub in subdirs)
            {
                var name = Path.GetFileName(sub);
                // The length check covers an empty result from GetFileName, as for a path that
                // ends in a separator.
                if (name.Length > 0 && name[0] == '.')
                {
                    continue;
                }

                stack.Push(sub);
            }
        }
    }

    public async IAsyncEnumerable<ImageEntry> ScanAsync(
        string rootPath,
        bool recursive,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // A null, blank or missing root gives an empty sequence rather than an exception.
        if (string.IsNullOrWhiteSpace(rootPath) || !Directory.Exists(rootPath))
        {
            yield break;
        }

        // Recursion is off in both option sets because EnumerateFiles does its own directory walk.
        var fileOpts = new EnumerationOptions
        {
            IgnoreInaccessible = true,
            RecurseSubdirectories = false,
            AttributesToSkip = FileAttributes.Hidden | FileAttributes.System,
            MatchType = MatchType.Simple,
        };
        var dirOpts = new EnumerationOptions
        {
            IgnoreInaccessible = true,
            RecurseSubdirectories = false,
            AttributesToSkip = FileAttributes.Hidden | FileAttributes.System,
            MatchType = MatchType.Simple,
        };

        var files = EnumerateFiles(rootPath, recursive, fileOpts, dirOpts, cancellationToken);
        int counter = 0;
        foreach (var file in files)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var ext = Path.GetExtension(file);
            // The extension is checked before FileInfo is built, so unsupported files cost no
            // metadata read.
            if (!SupportedFormats.IsSupported(ext))
            {
                continue;
            }

            ImageEntry? entry = null;
            try
            {
                // The file can disappear or be locked between enumeration and these property
                // reads; entry then stays null and the file is skipped.
                var fi = new FileInfo(file);
                entry = new ImageEntry
                {
                    Path = file,
                    FolderPath = fi.DirectoryName ?? string.Empty,
                    FileName = fi.Name,
                    Extension = ext,
                    FileSizeBytes = fi.Length,
                    ModifiedUtc = fi.LastWriteTimeUtc,
                    IsCloudOnly = (fi.Attributes & CloudOnlyMask) != 0,
                };
            }
            catch (IOException)
            {
                // File vanished — skip.
            }
            catch (UnauthorizedAccessException)
            {
            }

            if (entry is null)
            {
                continue;
            }

            // The counter only grows for yielded entries, so files skipped by extension or error
            // do not count toward the 50.
            yield return entry;

            // Alle 50 Dateien einmal den Thread freigeben, damit bei
            // riesigen Ordnern andere Arbeit weiterlaufen kann.
            if (++counter % 50 == 0)
            {
                await Task.Yield();
            }
        }
    }
}
