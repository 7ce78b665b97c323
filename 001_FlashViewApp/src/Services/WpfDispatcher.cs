/*
 * Implements IDispatcher by queuing work on the given WPF Dispatcher and handing back its
 * operation's Task.
 */
using System.Windows.Threading;
using FlashView.Core.Abstractions;

namespace FlashView.App.Services;

/// <summary>IDispatcher over the UI thread's WPF Dispatcher.</summary>
public sealed class WpfDispatcher : IDispatcher
{
    private readonly Dispatcher _dispatcher;

    public WpfDispatcher(Dispatcher dispatcher) => _dispatcher = dispatcher;

    public Task InvokeAsync(Action action) => _dispatcher.InvokeAsync(action).Task;

    public Task<T> InvokeAsync<T>(Func<T> func) => _dispatcher.InvokeAsync(func).Task;

    /// <summary>
    /// Queues the action without returning anything to await.
    /// </summary>
    public void BeginInvoke(Action action) => _dispatcher.BeginInvoke(action);

    /// <summary>
    /// Background priority runs after the input and render work that is already queued.
    /// </summary>
    public Task InvokeAsyncBackground(Action action) => _dispatcher.InvokeAsync(action, DispatcherPriority.Background).Task;

    public Task InvokeAsyncInput(Action action) => _dispatcher.InvokeAsync(action, DispatcherPriority.Input).Task;
}
