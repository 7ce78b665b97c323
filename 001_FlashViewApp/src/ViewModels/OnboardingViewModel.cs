/*
 * Drives a three-step first-run tour: step 0 means inactive and steps 1 to 3 each show one panel.
 * Finishing or skipping returns to step 0 and stores OnboardingSeen in the settings, so
 * TriggerIfNeeded does not start it again.
 */
using System;
using System.Windows.Input;
using FlashView.App.Localization;
using FlashView.App.Services;

namespace FlashView.App.ViewModels;

public sealed class OnboardingViewModel : ViewModelBase
{
    public const int TotalSteps = 3;

    private readonly AppSettings _settings;
    private int _step;

    public OnboardingViewModel(AppSettings settings)
    {
        _settings = settings;
        NextCommand = new RelayCommand(Next);
        SkipCommand = new RelayCommand(Skip);
    }

    public bool OnboardingSeen
    {
        get => _settings.OnboardingSeen;
        set
        {
            // Settings are saved only on an actual change.
            if (_settings.OnboardingSeen == value) return;
            _settings.OnboardingSeen = value;
            _settings.Save();
            OnChanged(nameof(OnboardingSeen));
        }
    }

    public int Step
    {
        get => _step;
        private set
        {
            if (_step == value) return;
            _step = value;
            OnChanged(nameof(Step));
            OnChanged(nameof(Active));
            OnChanged(nameof(Step1Visible));
            OnChanged(nameof(Step2Visible));
            OnChanged(nameof(Step3Visible));
            OnChanged(nameof(NextButtonText));
            OnChanged(nameof(StepCounterText));
        }
    }

    public bool Active => _step > 0;
    public bool Step1Visible => _step == 1;
    public bool Step2Visible => _step == 2;
    public bool Step3Visible => _step == 3;

    public string NextButtonText => _step < TotalSteps ? L.S.Onboarding_Next : L.S.Onboarding_Done;

    /// <summary>
    /// Math.Max shows step 1 rather than 0 while the tour is inactive.
    /// </summary>
    public string StepCounterText => string.Format(L.S.Onboarding_StepCounter_Fmt, Math.Max(_step, 1), TotalSteps);

    public ICommand NextCommand { get; }
    public ICommand SkipCommand { get; }

    public void TriggerIfNeeded()
    {
        // Starts at step 1 only when the tour was never completed and is not already running.
        if (_settings.OnboardingSeen) return;
        if (_step > 0) return;
        Step = 1;
    }

    private void Next()
    {
        if (_step <= 0) return;
        // Next on the last step finishes the tour instead of advancing past it.
        if (_step >= TotalSteps)
        {
            MarkDone();
            return;
        }
        Step++;
    }

    private void Skip() => MarkDone();

    private void MarkDone()
    {
        Step = 0;
        OnboardingSeen = true;
    }

    public void Restart()
    {
        // Resets to inactive and clears the seen flag; the tour reappears only once
        // TriggerIfNeeded is called again.
        Step = 0;
        OnboardingSeen = false;
    }
}
