/*
 * Lets callers run delegates synchronously through a JoinableTaskFactory and switch onto the main
 * thread. The Action overloads adapt their work to the Task-returning Run using static lambdas.
 * ViewSynchronizer forwards each Run to JoinableTaskFactory.Run, which blocks until the delegate's
 * task completes. JoinAsync wraps the factory's main-thread switch in JoinMainThreadAwaitable.
 */
using System.Runtime.CompilerServices;
using Microsoft.VisualStudio.Threading;

namespace LanriRen.WindowsDesktop.App.Services;

public interface IViewSynchronizer
{
    void Run(Action method) => 
        Run(method, static m =>
        {
            m();
            return Task.CompletedTask;
        });

    /// <summary>
    /// Packs the state and the delegate into a tuple, so the lambda can stay static and capture
    /// nothing.
    /// </summary>
    void Run<TState>(TState state, Action<TState> method) => 
        Run((state, method), static args =>
        {
            args.method(args.state);
            return Task.CompletedTask;
        });
    
    void Run<TState>(Func<Task> method);
    
    void Run<TState>(TState state, Func<TState, Task> method);

    JoinMainThreadAwaitable JoinAsync(CancellationToken cancellationToken);
}

public readonly struct JoinMainThreadAwaitable
{
    private readonly JoinableTaskFactory.MainThreadAwaitable _inner;
    internal JoinMainThreadAwaitable(JoinableTaskFactory.MainThreadAwaitable inner) => _inner = inner;
    public JoinableTaskFactory.MainThreadAwaiter GetAwaiter() => _inner.GetAwaiter();
}

internal class ViewSynchronizer : IViewSynchronizer
{
    private readonly JoinableTaskContext _joinableTaskContext;
    public ViewSynchronizer(JoinableTaskContext joinableTaskContext) => _joinableTaskContext = joinableTaskContext;

    public void Run<TState>(Func<Task> method) => 
        _joinableTaskContext.Factory.Run(method);

    public void Run<TState>(TState state, Func<TState, Task> method) => 
        _joinableTaskContext.Factory.Run(() => method(state));

    /// <summary>
    /// Awaiting the result resumes on the main thread, and the token can cancel the wait for that
    /// switch.
    /// </summary>
    public JoinMainThreadAwaitable JoinAsync(CancellationToken cancellationToken) => 
        new(_joinableTaskContext.Factory.SwitchToMainThreadAsync(cancellationToken));
}
