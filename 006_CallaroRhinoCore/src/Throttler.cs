using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Callaro.RhinoCore
{
  /// <summary>
  /// Helper class to do actions after a delay. Will overwrite pending action if a new action is given to it.
  /// </summary>
  class Throttler
  {
    public readonly int DelayMilliseconds;

    // Dictionary of actions with keys for multiple actions
    private readonly Dictionary<string, (Task, Action)> pending = new Dictionary<string, (Task, Action)>();

    /// <summary>
    /// Constructor for helper class to restrict action to a delay.
    /// </summary>
    /// <param name="millisecondDelay">Time in milliseconds for how long the action is delayed.</param>
    public Throttler(int millisecondDelay)
    {
      DelayMilliseconds = millisecondDelay;
    }


    /// <summary>
    /// Throttle action to a specified time.
    /// </summary>
    /// <param name="action">Action to perform after a delay.</param>
    public void Throttle(string key, Action action)
    {
      // A repeat call only swaps the stored action and does not restart the delay. With a delay of
      // 500 and calls at 0 ms and 400 ms, the second action runs at about 500 ms and the first
      // never runs.
      lock (pending)
      {
        if (pending.TryGetValue(key, out var storedValue))
        {
          pending[key] = (storedValue.Item1, action); // update the pending action to the latest one
          return;
        }

        var newTask = Task.Run(async () =>
        {
          await Task.Delay(DelayMilliseconds);
          // The action is read at run time so that the most recent one for the key is used, and the
          // key is removed before it runs, so a call made while it runs starts a fresh delay.
          Action latest;
          lock (pending)
          {
            latest = pending.TryGetValue(key, out var current) ? current.Item2 : action;
            pending.Remove(key);
          }
          latest();
        });
        pending[key] = (newTask, action);
      }
    }
  }
}
