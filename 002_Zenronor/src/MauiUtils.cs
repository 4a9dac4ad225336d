/*
 * Provides helpers that dispatch work onto the app's UI dispatcher. It also lets callers fire off
 * a task without awaiting it, logging closed connections and rethrowing other failures on the main
 * thread.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using Android.Webkit;
using Application = Microsoft.Maui.Controls.Application;
using Zenronor.Connection;

namespace Zenronor;

public static class MauiUtils
{
    [SuppressMessage("ReSharper", "AsyncVoidMethod")]
    public static async void CatchError(this Task task)
    {
        // The trace is captured before the await, so it records the caller's stack rather than the
        // continuation's.
        StackTrace trace = new();

        try
        {
            await task;
        }
        catch (ServerCommunicationHandler.ConnectionClosedException e)
        {
            Utils.Debug($"Connection closed in {trace} - {e}");
        }
        catch (Exception ex)
        {
            // Throwing inside the dispatched action surfaces the wrapped error on the main thread.
            await RunOnMainThread(() => throw new Exception($"Catch Error in {trace}", ex));
        }
    }

    public static Task RunOnMainThread(Action action) => App.Instance.Dispatcher.DispatchAsync(action);

    public static Task RunOnMainThread(Func<Task> action) => App.Instance.Dispatcher.DispatchAsync(action);

    public static Task<T> RunOnMainThread<T>(Func<T> action) => App.Instance.Dispatcher.DispatchAsync(action);

    public static Task<T> RunOnMainThread<T>(Func<Task<T>> action) => App.Instance.Dispatcher.DispatchAsync(action);
}
