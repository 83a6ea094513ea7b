// Stand-in for the NuGet package AsyncAwaitBestPractices, which no registry here serves.
// Only the members the app calls; the work is handed on to Microsoft.Maui.WeakEventManager,
// which holds subscribers weakly and also calls static handlers.
using System.Runtime.CompilerServices;

namespace AsyncAwaitBestPractices
{
    public class WeakEventManager
    {
        readonly Microsoft.Maui.WeakEventManager _manager = new();

        public void AddEventHandler(Delegate? handler, [CallerMemberName] string eventName = "") =>
            _manager.AddEventHandler(handler, eventName);

        public void RemoveEventHandler(Delegate? handler, [CallerMemberName] string eventName = "") =>
            _manager.RemoveEventHandler(handler, eventName);

        public void RaiseEvent(object? sender, object? eventArgs, string eventName) =>
            _manager.HandleEvent(sender!, eventArgs!, eventName);
    }

    public class WeakEventManager<TEventArgs>
    {
        readonly Microsoft.Maui.WeakEventManager _manager = new();

        public void AddEventHandler(EventHandler<TEventArgs>? handler, [CallerMemberName] string eventName = "") =>
            _manager.AddEventHandler(handler, eventName);

        public void RemoveEventHandler(EventHandler<TEventArgs>? handler, [CallerMemberName] string eventName = "") =>
            _manager.RemoveEventHandler(handler, eventName);

        public void RaiseEvent(object? sender, TEventArgs eventArgs, string eventName) =>
            _manager.HandleEvent(sender!, eventArgs!, eventName);
    }
}
