/*
 * Checks the onboarding tour's lifecycle through the settings file. The tour is completed once,
 * and a view model reloaded from the same path stays inactive. Restart only arms the tour, and the
 * next folder-open trigger shows it from step 1.
 */
using FlashView.App.Services;
using FlashView.App.ViewModels;

namespace FlashView.Tests.Settings;

public sealed class OnboardingTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("fv-tour-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public void Tour_runs_once_is_remembered_and_Settings_restart_brings_it_back_on_the_next_folder()
    {
        var path = Path.Combine(_dir, "settings.json");
        // The file does not exist yet, so the tour starts from freshly loaded settings.
        var tour = new OnboardingViewModel(AppSettings.Load(path));

        tour.TriggerIfNeeded();
        Assert.True(tour.Step1Visible);
        // Advancing TotalSteps times moves past the last step and ends the tour.
        for (int i = 0; i < OnboardingViewModel.TotalSteps; i++) tour.NextCommand.Execute(null);
        Assert.False(tour.Active);

        // The next start's folder open does not show it again.
        var next = new OnboardingViewModel(AppSettings.Load(path));
        next.TriggerIfNeeded();
        Assert.False(next.Active);

        next.Restart();
        Assert.False(next.Active);
        next.TriggerIfNeeded();
        Assert.Equal(1, next.Step);
    }
}
