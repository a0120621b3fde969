// Stand-in for Il2CppSystem (host interop corlib): Object root, Action<T1,T2> delegate wrapper, Collections.IEnumerator.
namespace Il2CppSystem
{
    public class Object : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
    {
    }

    /// <summary>
    /// Derives straight from Object and Invoke calls the managed handler; the interop Action
    /// derives from MulticastDelegate and invokes through the runtime.
    /// </summary>
    public class Action<T1, T2> : Object
    {
        private readonly System.Action<T1, T2> _handler;

        public Action(System.Action<T1, T2> handler) => _handler = handler;

        public void Invoke(T1 arg1, T2 arg2) => _handler(arg1, arg2);

        public static implicit operator Action<T1, T2>(System.Action<T1, T2> handler) => Wrap(handler);

        public static Action<T1, T2> operator +(Action<T1, T2> left, Action<T1, T2> right) =>
            Wrap(left?._handler + right?._handler);

        public static Action<T1, T2> operator -(Action<T1, T2> left, Action<T1, T2> right) =>
            Wrap(left?._handler - right?._handler);

        private static Action<T1, T2> Wrap(System.Action<T1, T2> handler) => handler == null ? null : new Action<T1, T2>(handler);
    }
}

namespace Il2CppSystem.Collections
{
    public interface IEnumerator
    {
        bool MoveNext();

        object Current { get; }

        void Reset();
    }
}
