namespace FlashView.App.Services;

/// <summary>The outcome of an import or a copy to folder; Errors holds one "file: message" line per failure.</summary>
public sealed record ImportSummary(int Copied, int Skipped, int Failed, long Bytes,
    IReadOnlyList<string> Errors, IReadOnlyList<string> CreatedFolders);
