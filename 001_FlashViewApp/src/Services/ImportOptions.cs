namespace FlashView.App.Services;

/// <summary>
/// One card import: from <paramref name="SourceRoot"/> (the card's tree) into
/// <paramref name="DestinationRoot"/>, under optional year and date folders and the shoot name (a
/// NameTemplate), media optionally split into one folder per day that starts at
/// <paramref name="DayStartHour"/>, files optionally renamed by <paramref name="RenamePattern"/>.
/// </summary>
public sealed record ImportOptions(
    string SourceRoot,
    string DestinationRoot,
    string ShootName,
    string RenamePattern,
    int DayStartHour,
    bool NestYear,
    bool NestDate,
    bool SplitByDay,
    bool RenameFiles,
    bool Verify,
    bool EjectAfterCopy);
