// Stand-in for the NuGet package WeakEvent (WeakEventSource<TEventArgs>), which the registry doesn't serve.
// Only the members this project calls: Subscribe, Unsubscribe, Raise.
// As in the package, the source holds a handler only weakly: the delegate is kept alive by its target
// (ConditionalWeakTable keyed by the target), so a handler, lambdas included, lives as long as the object
// it belongs to. Handlers without a target (static methods, lambdas that capture nothing) are held strongly.
using System.Runtime.CompilerServices;

namespace WeakEvent;

public class WeakEventSource<TEventArgs>
{
    private readonly List<WeakHandler> _handlers = new();
    private readonly ConditionalWeakTable<object, List<EventHandler<TEventArgs>>> _keepAlive = new();

    public void Subscribe(EventHandler<TEventArgs> handler)
    {
        lock (_handlers)
        {
            if (handler.Target is { } target)
                _keepAlive.GetOrCreateValue(target).Add(handler);

            _handlers.Add(new WeakHandler(handler));
        }
    }

    public void Unsubscribe(EventHandler<TEventArgs> handler)
    {
        lock (_handlers)
        {
            int index = _handlers.FindLastIndex(h => handler.Equals(h.Get()));
            if (index < 0)
                return;

            _handlers.RemoveAt(index);
            if (handler.Target is { } target && _keepAlive.TryGetValue(target, out var delegates))
                delegates.Remove(handler);
        }
    }

    public void Raise(object? sender, TEventArgs args)
    {
        EventHandler<TEventArgs>?[] handlers;
        lock (_handlers)
        {
            _handlers.RemoveAll(h => h.Get() is null);
            handlers = _handlers.Select(h => h.Get()).ToArray();
        }

        foreach (var handler in handlers)
            handler?.Invoke(sender, args);
    }

    private sealed class WeakHandler
    {
        private readonly EventHandler<TEventArgs>? _strong;
        private readonly WeakReference<EventHandler<TEventArgs>>? _weak;

        public WeakHandler(EventHandler<TEventArgs> handler)
        {
            if (handler.Target is null)
                _strong = handler;
            else
                _weak = new WeakReference<EventHandler<TEventArgs>>(handler);
        }

        public EventHandler<TEventArgs>? Get() =>
            _strong ?? (_weak!.TryGetTarget(out var handler) ? handler : null);
    }
}
