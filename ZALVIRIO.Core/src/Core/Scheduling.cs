/*
 * Runs owners' actions periodically on a WPF dispatcher. Code outside the assembly builds triggers
 * and tasks through TaskSchedulerFactory, because their constructors are internal. Start then
 * creates a DispatcherTimer from the trigger's interval and the task's priority. On each tick the
 * action runs only when the task and its trigger are both enabled and the trigger's condition
 * holds.
 */
using System;
using System.Collections.Generic;
using System.Windows.Threading;

namespace ZALVIRIO.Core.Scheduling
{
    /// <summary>When a scheduled task runs: every interval, while the condition says there is work.</summary>
    public class RepeatableTrigger
    {
        internal RepeatableTrigger(TimeSpan interval, bool isEnabled, Func<bool> isDue)
        {
            Interval = interval;
            IsEnabled = isEnabled;
            IsDue = isDue;
        }

        public TimeSpan Interval { get; }
        public bool IsEnabled { get; set; }
        /// <summary>
        /// This condition is evaluated on every tick. A null condition counts as due, so the task
        /// then runs on each tick while both flags are on.
        /// </summary>
        public Func<bool> IsDue { get; }
    }

    /// <summary>An action of an owner that runs on the UI dispatcher when its trigger fires.</summary>
    public class ScheduledTask
    {
        private DispatcherTimer _timer;

        internal ScheduledTask(Guid id, Action action, bool isEnabled, object owner, DispatcherPriority priority, RepeatableTrigger trigger)
        {
            Id = id;
            Action = action;
            IsEnabled = isEnabled;
            Owner = owner;
            Priority = priority;
            Trigger = trigger;
        }

        public Guid Id { get; }
        public string Title { get; set; }
        public Action Action { get; }
        public bool IsEnabled { get; set; }
        public object Owner { get; }
        public DispatcherPriority Priority { get; }
        public RepeatableTrigger Trigger { get; }

        internal void Start(Dispatcher dispatcher)
        {
            // With no dispatcher given, the timer binds to the calling thread's dispatcher. Start
            // must then be called on the UI thread for the ticks to run there.
            _timer = dispatcher == null ? new DispatcherTimer(Priority) : new DispatcherTimer(Priority, dispatcher);
            _timer.Interval = Trigger.Interval;
            _timer.Tick += (o, e) =>
            {
                // The flags are read at each tick, so clearing either one pauses the action
                // without stopping the timer.
                if (IsEnabled && Trigger.IsEnabled && (Trigger.IsDue?.Invoke() ?? true))
                    Action();
            };
            _timer.Start();
        }

        /// <summary>
        /// This does nothing when Start was never called, because the timer is still null.
        /// </summary>
        internal void Stop() => _timer?.Stop();
    }

    public class TaskSchedulerFactory
    {
        public RepeatableTrigger CreateRepeatableTrigger(TimeSpan interval, bool isEnabled, Func<bool> isDue) => new RepeatableTrigger(interval, isEnabled, isDue);

        public ScheduledTask CreateScheduledTask(Guid id, Action action, bool isEnabled, object owner, DispatcherPriority priority, RepeatableTrigger trigger)
            => new ScheduledTask(id, action, isEnabled, owner, priority, trigger);
    }
}
