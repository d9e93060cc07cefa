// Stands in for Unity (UnityEngine.UIElements: the element scheduler, run once per panel update).
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    /// <summary>Times handed to a scheduled callback, in milliseconds.</summary>
    public struct TimerState
    {
        public long start { get; set; }
        public long now { get; set; }
        public long deltaTime => now - start;
    }

    /// <summary>Schedules actions on an element.</summary>
    public interface IVisualElementScheduler
    {
        IVisualElementScheduledItem Execute(Action<TimerState> timerUpdateEvent);
        IVisualElementScheduledItem Execute(Action updateEvent);
    }

    /// <summary>One scheduled action: delay, repeat interval, end condition, pause/resume.</summary>
    public interface IVisualElementScheduledItem
    {
        VisualElement element { get; }
        bool isActive { get; }
        void Resume();
        void Pause();
        IVisualElementScheduledItem StartingIn(long delayMs);
        IVisualElementScheduledItem Every(long intervalMs);
        IVisualElementScheduledItem Until(Func<bool> stopCondition);
    }

    internal sealed class Scheduler : IVisualElementScheduler
    {
        /// <summary>
        /// One static list holds the items of every element on every panel, and the static Tick
        /// runs them all together. Unity gives each panel its own scheduler.
        /// </summary>
        private static readonly List<Item> items = new List<Item>();

        private readonly VisualElement owner;

        public Scheduler(VisualElement owner) { this.owner = owner; }

        /// <summary>Milliseconds of the panel clock: Time.realtimeSinceStartup (the virtual clock when frames have a fixed length).</summary>
        public static long Now => (long)(Time.realtimeSinceStartupAsDouble * 1000d);

        public IVisualElementScheduledItem Execute(Action<TimerState> timerUpdateEvent) => Add(new Item(owner, timerUpdateEvent));

        public IVisualElementScheduledItem Execute(Action updateEvent) => Add(new Item(owner, _ => updateEvent()));

        private static Item Add(Item item)
        {
            item.Resume();
            return item;
        }

        /// <summary>Runs every due item whose element is in a panel.</summary>
        public static void Tick()
        {
            long now = Now;
            foreach (Item item in items.ToArray()) item.Tick(now);
        }

        internal sealed class Item : IVisualElementScheduledItem
        {
            private readonly Action<TimerState> callback;
            private long startMs;
            private long delayMs;
            private long intervalMs = -1;
            private long lastRunMs = -1;
            private Func<bool> until;

            public Item(VisualElement element, Action<TimerState> callback)
            {
                this.element = element;
                this.callback = callback;
                startMs = Now;
            }

            public VisualElement element { get; }
            public bool isActive { get; private set; }

            public void Resume()
            {
                if (isActive) return;
                isActive = true;
                if (!items.Contains(this)) items.Add(this);
            }

            public void Pause()
            {
                isActive = false;
                items.Remove(this);
            }

            public IVisualElementScheduledItem StartingIn(long delay)
            {
                startMs = Now;
                delayMs = delay;
                return this;
            }

            public IVisualElementScheduledItem Every(long interval)
            {
                intervalMs = Math.Max(0, interval);
                return this;
            }

            public IVisualElementScheduledItem Until(Func<bool> stopCondition)
            {
                until = stopCondition;
                return this;
            }

            public void Tick(long now)
            {
                if (!isActive || element.panel == null) return;
                if (now < startMs + delayMs) return;
                if (lastRunMs >= 0 && intervalMs > 0 && now < lastRunMs + intervalMs) return;
                if (until != null && until())
                {
                    Pause();
                    return;
                }
                var state = new TimerState { start = lastRunMs >= 0 ? lastRunMs : startMs, now = now };
                lastRunMs = now;
                callback(state);
                if (intervalMs < 0) Pause();
            }
        }
    }
}
