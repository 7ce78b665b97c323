namespace FlashView.App.ViewModels;

/// <summary>What the user chose when leaving Edit mode with unsaved changes.</summary>
public enum EditExitChoice { Stay, Save, Discard }
