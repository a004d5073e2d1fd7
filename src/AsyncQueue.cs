/*
 * A first-in first-out queue whose Dequeue and Peek return tasks that stay pending while it is
 * empty and are completed by the next Enqueue. Unlike AsyncPriorityQueue it takes no lock, so
 * concurrent callers must synchronize access themselves.
 */
using System.Collections;

namespace MauiRouteApp
{
    public class AsyncQueue<T> : IEnumerable<T>
    {
        private readonly Queue<ActionQueueItem> _actionQueueItemQueue = new Queue<ActionQueueItem>();
        private readonly LinkedList<T> _linkedList;

        public AsyncQueue()
        {
            _linkedList = new LinkedList<T>();
        }

        public AsyncQueue(IEnumerable<T> collection)
        {
            // Items keep the collection's enumeration order, and the first one becomes the head.
            _linkedList = new LinkedList<T>(collection);
        }

        public int Count
        {
            get { return _linkedList.Count; }
        }

        public void Clear()
        {
            // Only stored items are dropped; pending Dequeue and Peek tasks stay queued.
            _linkedList.Clear();
        }

        public Task<T> Dequeue()
        {
            var completionSource = new TaskCompletionSource<T>();

            if (_linkedList.Count > 0)
            {
                var value = _linkedList.First.Value;

                _linkedList.RemoveFirst();

                completionSource.SetResult(value);
            }
            else
            {
                _actionQueueItemQueue.Enqueue(new ActionQueueItem()
                {
                    TaskCompletionSource = completionSource,
                    IsDequeue = true
                });
            }

            return completionSource.Task;
        }

        public void Enqueue(T item)
        {
            // Waiters are served in the order they asked: each Peek waiter sees the item and the
            // loop moves on, while the first Dequeue waiter takes it and the item is not stored.
            // With waiters Peek, Peek, Dequeue, Peek, the first three complete and the last one
            // waits for the next item.
            while (_actionQueueItemQueue.Count > 0)
            {
                var actionQueueItem = _actionQueueItemQueue.Dequeue();

                // SetResult may run the waiter's continuation inline before the loop continues.
                actionQueueItem.TaskCompletionSource.SetResult(item);

                if (actionQueueItem.IsDequeue)
                    return;
            }

            _linkedList.AddLast(item);
        }

        public Task<T> Peek()
        {
            var completionSource = new TaskCompletionSource<T>();

            if (_linkedList.Count > 0)
            {
                completionSource.SetResult(_linkedList.First.Value);
            }
            else
            {
                _actionQueueItemQueue.Enqueue(new ActionQueueItem()
                {
                    TaskCompletionSource = completionSource,
                    IsPeek = true
                });
            }

            return completionSource.Task;
        }

        public bool Remove(T item)
        {
            return _linkedList.Remove(item);
        }

        public IEnumerator<T> GetEnumerator()
        {
            return _linkedList.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return _linkedList.GetEnumerator();
        }

        private class ActionQueueItem
        {
            public TaskCompletionSource<T> TaskCompletionSource;
            public bool IsDequeue;
            public bool IsPeek;
        }
    }
}
