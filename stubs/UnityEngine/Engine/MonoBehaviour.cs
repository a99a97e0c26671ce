// Stands in for the Unity engine: MonoBehaviour (coroutines, Invoke by name).
using System.Collections;

namespace UnityEngine
{
    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (!gameObject.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the the game object '{name}' is inactive!");
                return null;
            }
            var c = new Coroutine(this, routine);
            PlayerLoopHost.coroutines.Add(c);
            c.Step();
            return c;
        }
        public void StopCoroutine(Coroutine routine) { if (routine != null) routine.done = true; }
        public void StopAllCoroutines() { foreach (var c in PlayerLoopHost.coroutines) if (c.owner == this) c.done = true; }

        public void Invoke(string methodName, float time) => PlayerLoopHost.invokes.Add(new PlayerLoopHost.Invocation { target = this, method = methodName, at = Time.time + time, every = -1f });
        /// <summary>
        /// A repeat rate of zero or less is not rejected here, and the host then runs the method
        /// only once, unlike Unity, which throws for such a rate.
        /// </summary>
        public void InvokeRepeating(string methodName, float time, float repeatRate) => PlayerLoopHost.invokes.Add(new PlayerLoopHost.Invocation { target = this, method = methodName, at = Time.time + time, every = repeatRate });
        public void CancelInvoke() => PlayerLoopHost.invokes.RemoveAll(i => i.target == this);
    }
}
