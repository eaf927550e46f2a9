// Stand-in for the game server's threading (ReluServerBase.Threading): command queues and timers that a
// runner pumps (CommandExecutor.RunPending, EventTimer.Advance) in place of the server loop.
using System;
using System.Collections.Generic;

namespace ReluServerBase.Threading
{
    /// <summary>One queued piece of work.</summary>
    public class Command
    {
        private readonly Action action;
        public Command(Action action) { this.action = action; }
        public void Execute() { if (action != null) action(); }
    }

    /// <summary>Runs commands one after the other on its owner's loop.</summary>
    public class CommandExecutor
    {
        private readonly Queue<Command> queue = new Queue<Command>();
        private readonly object gate = new object();
        private bool stopped;

        public int PendingCount { get { lock (gate) return queue.Count; } }

        /// <summary>Queues a command; false once the executor is stopped.</summary>
        public bool Invoke(Command command)
        {
            if (command == null) return false;
            lock (gate)
            {
                if (stopped) return false;
                queue.Enqueue(command);
                return true;
            }
        }

        /// <summary>Runs the commands queued so far (not those they queue) and answers how many ran.</summary>
        public int RunPending()
        {
            Command[] batch;
            lock (gate) { batch = queue.ToArray(); queue.Clear(); }
            foreach (var command in batch) command.Execute();
            return batch.Length;
        }

        /// <summary>Refuses any later command and drops the queued ones.</summary>
        public void Stop() { lock (gate) { stopped = true; queue.Clear(); } }
    }

    /// <summary>Calls actions after a delay, once or repeatedly, as time is advanced.</summary>
    public class EventTimer
    {
        private sealed class TimerEvent { public int Id; public Action Action; public int IntervalMs; public bool Repeat; public long DueMs; }

        private readonly Dictionary<int, TimerEvent> events = new Dictionary<int, TimerEvent>();
        private readonly object gate = new object();
        private int nextId = 1;
        private long nowMs;

        public long NowMs { get { lock (gate) return nowMs; } }
        public int Count { get { lock (gate) return events.Count; } }

        /// <summary>Registers an action due in intervalMs (again every intervalMs when repeat); answers its id.</summary>
        public int CreateTimerEvent(Action action, int intervalMs, bool repeat)
        {
            if (action == null) return -1;
            lock (gate)
            {
                int id = nextId++;
                events[id] = new TimerEvent { Id = id, Action = action, IntervalMs = Math.Max(1, intervalMs), Repeat = repeat, DueMs = nowMs + Math.Max(1, intervalMs) };
                return id;
            }
        }

        public bool RemoveTimerEvent(int id) { lock (gate) return events.Remove(id); }

        /// <summary>Moves the clock forward and runs every event that fell due, in due order; answers how many ran.</summary>
        public int Advance(int elapsedMs)
        {
            long target;
            lock (gate) target = nowMs + Math.Max(0, elapsedMs);
            int ran = 0;
            while (true)
            {
                TimerEvent next = null;
                lock (gate)
                {
                    foreach (var candidate in events.Values)
                        if (candidate.DueMs <= target && (next == null || candidate.DueMs < next.DueMs)) next = candidate;
                    if (next == null) { nowMs = target; break; }
                    nowMs = next.DueMs;
                    if (next.Repeat) next.DueMs += next.IntervalMs; else events.Remove(next.Id);
                }
                next.Action();
                ran++;
            }
            return ran;
        }
    }
}
