// Stand-in for UnityEngine (host engine) player loop: simulated Time plus the FrameLoop driver (Update messages, coroutine steps). Not a Unity API.
namespace UnityEngine
{
    public static class Time
    {
        public static float realtimeSinceStartup { get; internal set; }

        public static float deltaTime { get; internal set; }
    }

    public static class FrameLoop
    {
        internal static readonly List<Coroutine> s_coroutines = new();

        public static void Step(float deltaSeconds)
        {
            Time.deltaTime = deltaSeconds;
            Time.realtimeSinceStartup += deltaSeconds;
            foreach (var behaviour in Object.s_live.OfType<MonoBehaviour>().ToArray())
                // As in Unity, an exception in one Update is logged and the frame goes on.
                try { if (behaviour != null) Object.SendMessage(behaviour, "Update"); }
                catch (Exception exception) { Console.Error.WriteLine(exception); }
            foreach (var coroutine in s_coroutines.ToArray())
                if (s_coroutines.Contains(coroutine) && (coroutine.Owner == null || !coroutine.Routine.MoveNext()))
                    s_coroutines.Remove(coroutine);
        }

        public static void Run(float seconds, float frameSeconds = 1f / 30f)
        {
            for (double elapsed = 0; elapsed < seconds - 1e-6; elapsed += frameSeconds)
                Step(frameSeconds);
        }

        public static void DestroyAll()
        {
            foreach (var obj in Object.s_live.ToArray()) Object.Destroy(obj);
        }
    }
}
