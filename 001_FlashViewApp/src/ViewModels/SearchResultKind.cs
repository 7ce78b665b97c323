namespace FlashView.App.ViewModels;

/// <summary>What kind of result a card represents.</summary>
public enum SearchResultKind { Folder, File }
