// Stand-in for the Unity engine: coroutines and the yield instructions (null = next frame, WaitForSeconds,
// WaitUntil, nested IEnumerators and Coroutines).
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    // Waits while keepWaiting is true, checked once a frame.
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> predicate;
        public WaitUntil(Func<bool> predicate) { this.predicate = predicate; }
        public override bool keepWaiting => !predicate();
    }

    public sealed class Coroutine : YieldInstruction
    {
        enum Wait { Frame, Seconds, Other }

        internal readonly MonoBehaviour owner;
        internal readonly IEnumerator root;
        internal readonly string methodName;
        internal bool done;
        readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        readonly List<Coroutine> waiters = new List<Coroutine>();
        Wait wait;
        int frame;
        double until;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine, string methodName)
        {
            this.owner = owner;
            root = routine;
            this.methodName = methodName;
            stack.Push(routine);
        }

        internal bool Ready()
        {
            if (owner.destroyed) { Stop(); return false; }
            switch (wait)
            {
                case Wait.Frame: return Time.frameCount > frame;
                case Wait.Seconds: return Time.frameCount > frame && Engine.Clock >= until;
                default: return false;
            }
        }

        // Runs the routine to its next yield (nested routines and finished coroutines go on at once).
        internal void Step()
        {
            while (!done)
            {
                IEnumerator top = stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); Stop(); return; }
                if (done) return;
                if (!more)
                {
                    stack.Pop();
                    if (stack.Count == 0) { Finish(); return; }
                    continue;
                }
                frame = Time.frameCount;
                switch (top.Current)
                {
                    case null: wait = Wait.Frame; return;
                    case WaitForSeconds w: wait = Wait.Seconds; until = Engine.Clock + w.seconds; return;
                    case Coroutine c:
                        if (c.done) continue;
                        wait = Wait.Other;
                        c.waiters.Add(this);
                        return;
                    case IEnumerator e: stack.Push(e); continue;
                    // Any other yielded object waits one frame here, whatever it is, whereas Unity
                    // gives instructions such as WaitForFixedUpdate or an AsyncOperation their own
                    // waits.
                    default: wait = Wait.Frame; return;
                }
            }
        }

        void Finish()
        {
            Stop();
            // Whoever waited on this one goes on in the same frame.
            foreach (Coroutine w in waiters)
                if (!w.done) w.Step();
            waiters.Clear();
        }

        internal void Stop()
        {
            done = true;
            owner.coroutines.Remove(this);
        }
    }
}
