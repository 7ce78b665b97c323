using System.ComponentModel;
using System.Windows;
using System.Windows.Media.Imaging;
using FlashView.App.ViewModels;

namespace FlashView.App;

/// <summary>
/// The loupe on the second monitor: it shows the view model's current image while the main window
/// keeps the grid. Keys stay with the grid, so a click here hands the focus back.
/// </summary>
public partial class LoupeWindow : Window
{
    private readonly MainViewModel _vm;

    public LoupeWindow(MainViewModel vm)
    {
        _vm = vm;
        DataContext = vm;
        InitializeComponent();
        LoupeViewer.WheelNavigation += delta => _vm.NavigateDelta(delta);
        LoupeViewer.FullResRequested += () => _ = _vm.RequestFullResAsync();
        LoupeViewer.BackToGridRequested += ReturnFocus;
        PreviewMouseUp += (_, _) => ReturnFocus();
        _vm.FullResReady += OnFullResReady;
        _vm.ProgressiveUpgrade += OnProgressiveUpgrade;
        _vm.PropertyChanged += OnVmPropertyChanged;
        Closed += (_, _) =>
        {
            _vm.FullResReady -= OnFullResReady;
            _vm.ProgressiveUpgrade -= OnProgressiveUpgrade;
            _vm.PropertyChanged -= OnVmPropertyChanged;
        };
    }

    private void OnFullResReady(BitmapSource bmp) => LoupeViewer.UpgradeSource(bmp);

    private void OnProgressiveUpgrade(BitmapSource bmp)
    {
        LoupeViewer.ApplyNativeSizeFromVm(_vm);
        LoupeViewer.UpgradeSource(bmp);
    }

    private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(MainViewModel.CurrentImage))
            LoupeViewer.ApplyNativeSizeFromVm(_vm);
    }

    private void ReturnFocus() => (Application.Current.MainWindow as MainWindow)?.RestoreGridFocus();
}
