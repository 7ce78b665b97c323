namespace FlashView.App;

/// <summary>How a manual update check (MainWindow.RunManualUpdateCheckAsync) ended; the caller picks its text from it.</summary>
public enum ManualUpdateOutcome { Unreachable, UpToDate, UpdatePresented }
