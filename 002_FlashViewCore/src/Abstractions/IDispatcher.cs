/*
 * Abstracts dispatching actions, awaited or fire-and-forget, with separate background and input
 * entry points.
 */
namespace FlashView.Core.Abstractions;

public interface IDispatcher
{
    Task InvokeAsync(Action action);
    Task<T> InvokeAsync<T>(Func<T> func);
    void BeginInvoke(Action action);
    Task InvokeAsyncBackground(Action action);
    Task InvokeAsyncInput(Action action);
}
