// Stands in for the Unity engine: UnityEngine.Events (UnityEvent and its listeners).
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public abstract class UnityEventBase
    {
        public abstract void RemoveAllListeners();
    }

    public class UnityEvent : UnityEventBase
    {
        readonly List<UnityAction> _calls = new List<UnityAction>();
        public void AddListener(UnityAction call) => _calls.Add(call);
        /// <summary>
        /// There are no persistent (Inspector) listeners here; Unity's RemoveAllListeners clears
        /// only runtime listeners and leaves persistent ones.
        /// </summary>
        public override void RemoveAllListeners() => _calls.Clear();
        public void Invoke() { foreach (var c in _calls.ToArray()) c(); }
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        readonly List<UnityAction<T0>> _calls = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) => _calls.Add(call);
        public override void RemoveAllListeners() => _calls.Clear();
        public void Invoke(T0 arg0) { foreach (var c in _calls.ToArray()) c(arg0); }
    }
}
