// Stand-in for UnityEngine.InputSystem.Utilities.Observable: Call(action) on an observable of controls.
using System;

namespace UnityEngine.InputSystem.Utilities
{
    public static class Observable
    {
        public static IDisposable Call<TValue>(this IObservable<TValue> source, Action<TValue> action) => source.Subscribe(new Caller<TValue>(action));

        sealed class Caller<TValue> : IObserver<TValue>
        {
            readonly Action<TValue> action;
            public Caller(Action<TValue> action) { this.action = action; }
            public void OnNext(TValue value) => action(value);
            public void OnError(Exception error) { }
            public void OnCompleted() { }
        }
    }
}
