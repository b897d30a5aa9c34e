// Stand-in for UnityMainThreadDispatcher: actions queued from any thread run in its Update, on
// the main thread.
using System.Collections.Concurrent;
using UnityEngine;

public class UnityMainThreadDispatcher : MonoBehaviour
{
    static UnityMainThreadDispatcher instance;
    readonly ConcurrentQueue<Action> queue = new();

    public static UnityMainThreadDispatcher Instance() => instance;

    public void Enqueue(Action action) => queue.Enqueue(action);

    void Awake() => instance = this;

    void Update()
    {
        while (queue.TryDequeue(out var action))
            action();
    }
}
