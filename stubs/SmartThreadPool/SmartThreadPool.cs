// Stand-in for Amib.Threading's SmartThreadPool, which no package registry serves. It holds only
// what ConfigTuner's Textures calls, and really runs the queued work items.
using System;
using System.Collections.Generic;
using System.Threading;

namespace Amib.Threading
{
  public enum WorkItemPriority
  {
    Normal
  }

  public class SmartThreadPool
  {
    private readonly Queue<Action> _queue = new Queue<Action>();
    private int _running;

    /// <summary>
    /// How many queued items run at once.
    /// </summary>
    public int MaxThreads { get; set; } = Environment.ProcessorCount;

    /// <summary>
    /// True once nothing is queued or running.
    /// </summary>
    public bool IsIdle
    {
      get { lock (_queue) return _queue.Count == 0 && _running == 0; }
    }

    /// <summary>
    /// Queues callback(state); the priority is accepted and items run in queue order.
    /// </summary>
    public void QueueWorkItem<T>(Action<T> callback, T state, WorkItemPriority priority)
    {
      lock (_queue)
      {
        _queue.Enqueue(() => callback(state));
        if (_running < MaxThreads)
        {
          _running++;
          new Thread(Work) { IsBackground = true }.Start();
        }
      }
    }

    private void Work()
    {
      while (true)
      {
        Action item;
        lock (_queue)
        {
          if (_queue.Count == 0)
          {
            _running--;
            return;
          }
          item = _queue.Dequeue();
        }
        // The caller keeps no handle to an item's result, so a failing item ends only itself.
        try { item(); }
        catch (Exception) { }
      }
    }
  }
}
