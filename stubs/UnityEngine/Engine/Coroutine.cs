// Stands in for the Unity engine: Coroutine and the yield instructions a coroutine waits on.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// A coroutine runs a stack of enumerators: Step advances the top one, pushes any enumerator it
    /// yields, pops finished ones and records the yielded value, which Ready checks on the update
    /// pass or the end-of-frame pass.
    /// </summary>
    public class YieldInstruction { }

    public class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public class AsyncOperation : YieldInstruction
    {
        public virtual bool isDone { get; internal set; } = true;
        /// <summary>
        /// Progress here is only 0 or 1, following isDone, which starts true, while Unity reports
        /// values in between as loading goes on.
        /// </summary>
        public virtual float progress => isDone ? 1f : 0f;
    }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        readonly float until;
        public WaitForSecondsRealtime(float time) { until = Time.realtimeSinceStartup + time; }
        public override bool keepWaiting => Time.realtimeSinceStartup < until;
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> f;
        public WaitUntil(Func<bool> predicate) { f = predicate; }
        public override bool keepWaiting => !f();
    }

    public sealed class WaitWhile : CustomYieldInstruction
    {
        readonly Func<bool> f;
        public WaitWhile(Func<bool> predicate) { f = predicate; }
        public override bool keepWaiting => f();
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal bool done, atEndOfFrame;
        object wait;
        float resumeAt;
        int steppedFrame = -1;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { this.owner = owner; stack.Push(routine); }

        // Whether what the coroutine waits on has come, for the update pass or the end-of-frame pass.
        internal bool Ready(bool endOfFrame)
        {
            if (done || atEndOfFrame != endOfFrame || (!endOfFrame && steppedFrame == Time.frameCount)) return false;
            switch (wait)
            {
                case null: return true;
                case WaitForSeconds _: return Time.time >= resumeAt;
                case Coroutine c: return c.done;
                case AsyncOperation a: return a.isDone;
                default: return true;
            }
        }

        internal void Step()
        {
            steppedFrame = Time.frameCount;
            atEndOfFrame = false;
            wait = null;
            while (!done)
            {
                if (!Object.Alive(owner)) { done = true; return; }
                var top = stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); done = true; return; }
                if (!moved)
                {
                    stack.Pop();
                    if (stack.Count == 0) done = true;
                    continue;
                }
                var y = top.Current;
                if (y is IEnumerator nested) { stack.Push(nested); continue; }
                if (y is WaitForEndOfFrame) atEndOfFrame = true;
                else if (y is WaitForSeconds w) resumeAt = Time.time + w.seconds;
                else if (y != null && !(y is YieldInstruction)) { stack.Push(Poll(y)); continue; }
                wait = y;
                return;
            }
        }

        // Any other object exposing keepWaiting or isDone is polled once a frame.
        static IEnumerator Poll(object o)
        {
            var t = o.GetType();
            var keep = t.GetProperty("keepWaiting");
            var isDone = t.GetProperty("isDone");
            if (keep == null && isDone == null) yield break;
            while (keep != null ? (bool)keep.GetValue(o) : !(bool)isDone.GetValue(o)) yield return null;
        }
    }
}
