// Stands in for Unity's coroutines and yield instructions (Coroutine, WaitForSecondsRealtime, AsyncOperation).
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>Base of the values a coroutine can yield to wait on.</summary>
    public class YieldInstruction
    {
    }

    /// <summary>A yield that waits while keepWaiting is true (checked once a frame after Update).</summary>
    public abstract class CustomYieldInstruction : IEnumerator
    {
        /// <summary>True while the coroutine should keep waiting.</summary>
        public abstract bool keepWaiting { get; }

        /// <summary>Unused: the loop reads keepWaiting.</summary>
        public object Current => null;

        /// <summary>Same as keepWaiting.</summary>
        public bool MoveNext()
        {
            return keepWaiting;
        }

        /// <summary>Nothing to reset.</summary>
        public virtual void Reset()
        {
        }
    }

    /// <summary>Waits a number of real seconds, whatever Time.timeScale is.</summary>
    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private double waitUntil = -1d;

        private readonly float waitTime;

        /// <summary>Waits that many real seconds from the first check.</summary>
        public WaitForSecondsRealtime(float time)
        {
            waitTime = time;
        }

        /// <summary>True until the time has passed.</summary>
        public override bool keepWaiting
        {
            get
            {
                double now = Time.realtimeSinceStartupAsDouble;
                if (waitUntil < 0d)
                {
                    waitUntil = now + waitTime;
                }
                if (now < waitUntil)
                {
                    return true;
                }
                waitUntil = -1d;
                return false;
            }
        }
    }

    /// <summary>A piece of work that finishes on a later frame (a scene load, a web request).</summary>
    public class AsyncOperation : YieldInstruction
    {
        private Action<AsyncOperation> completedHandlers;
        private bool done;

        /// <summary>True once the work is finished.</summary>
        public bool isDone => done;

        /// <summary>From 0 to 1; a scene load holds at 0.9 while allowSceneActivation is false.</summary>
        public float progress { get; internal set; }

        /// <summary>Whether a scene load may switch scenes once loaded.</summary>
        public bool allowSceneActivation { get; set; } = true;

        /// <summary>Raised when the work finishes (at once for a handler added after that).</summary>
        public event Action<AsyncOperation> completed
        {
            add
            {
                if (done)
                {
                    value?.Invoke(this);
                }
                else
                {
                    completedHandlers += value;
                }
            }
            remove
            {
                completedHandlers -= value;
            }
        }

        /// <summary>Marks the work finished (progress 1) and raises completed once. For the stand-in's own
        /// operations (scene loads, web requests).</summary>
        internal void Finish()
        {
            if (done)
            {
                return;
            }
            progress = 1f;
            done = true;
            Action<AsyncOperation> handlers = completedHandlers;
            completedHandlers = null;
            if (handlers != null)
            {
                foreach (Action<AsyncOperation> h in handlers.GetInvocationList())
                {
                    EngineHost.Guard(() => h(this));
                }
            }
        }
    }

    /// <summary>A running coroutine: a stack of IEnumerators (nested ones on top) and what it waits on.</summary>
    public sealed class Coroutine : YieldInstruction
    {
        private readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        private object waitingOn;
        private int yieldedFrame;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            Owner = owner;
            stack.Push(routine);
        }

        /// <summary>The behaviour that runs it.</summary>
        internal MonoBehaviour Owner { get; }

        /// <summary>True once it ended or was stopped.</summary>
        internal bool Finished { get; private set; }

        /// <summary>Ends it where it is.</summary>
        internal void Stop()
        {
            Finished = true;
            stack.Clear();
            waitingOn = null;
        }

        /// <summary>Resumes it if what it waits on is over (called once a frame after Update).</summary>
        internal void Tick()
        {
            if (Finished)
            {
                return;
            }
            if (!Object.IsAlive(Owner) || !Owner.gameObject.activeInHierarchy)
            {
                Owner.coroutines.Remove(this);
                Stop();
                return;
            }
            if (yieldedFrame == Time.frameCount || IsWaiting())
            {
                return;
            }
            Advance();
        }

        private bool IsWaiting()
        {
            switch (waitingOn)
            {
                case CustomYieldInstruction custom:
                    return custom.keepWaiting;
                case AsyncOperation op:
                    return !op.isDone;
                case Coroutine other:
                    return !other.Finished;
                default:
                    return false;
            }
        }

        /// <summary>Runs the routine to its next yield (nested IEnumerators run at once).</summary>
        internal void Advance()
        {
            waitingOn = null;
            while (!Finished && stack.Count > 0)
            {
                IEnumerator top = stack.Peek();
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    moved = false;
                    stack.Clear();
                }
                if (Finished)
                {
                    return;
                }
                if (!moved)
                {
                    if (stack.Count > 0)
                    {
                        stack.Pop();
                    }
                    continue;
                }
                object current = top.Current;
                if (current is IEnumerator nested && !(current is CustomYieldInstruction))
                {
                    stack.Push(nested);
                    continue;
                }
                waitingOn = current;
                yieldedFrame = Time.frameCount;
                return;
            }
            if (!Finished)
            {
                Finished = true;
                Owner.coroutines.Remove(this);
            }
        }
    }
}
