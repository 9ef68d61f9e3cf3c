namespace Alvario.Common.WeakEventHelper;

using System;

/// <summary>
/// Handles an event for an instance that it holds weakly; once the instance is collected, the next
/// event detaches the listener through OnDetachAction.
/// </summary>
public class WeakEventListener<TInstance, TSource, TEventArgs>
    where TInstance : class
{
    private readonly WeakReference<TInstance> weakInstance;

    public WeakEventListener(TInstance instance)
    {
        this.weakInstance = new WeakReference<TInstance>(instance);
    }

    public Action<TInstance, TSource, TEventArgs>? OnEventAction { get; set; }

    public Action<TInstance?, WeakEventListener<TInstance, TSource, TEventArgs>>? OnDetachAction { get; set; }

    public void OnEvent(TSource source, TEventArgs eventArgs)
    {
        if (this.weakInstance.TryGetTarget(out var instance))
        {
            this.OnEventAction?.Invoke(instance, source, eventArgs);
            return;
        }

        var onDetachAction = this.OnDetachAction;
        this.OnDetachAction = null;
        onDetachAction?.Invoke(null, this);
    }
}
