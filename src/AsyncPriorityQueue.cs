/*
 * A priority queue whose Dequeue and Peek return tasks, which wait while the queue is empty; its
 * contents can be saved to JSON and restored. Items sit in a linked list kept sorted by priority,
 * and a dictionary maps each distinct item to its priority; Enqueue, Dequeue and Remove keep the
 * two in step. When the queue is empty, Dequeue and Peek park completion sources in a waiter
 * queue, and the next Enqueue hands its item to them through FlushActionQueueItemQueue. One lock
 * object guards the shared state, and because C# locks are reentrant, the nested locks in
 * FromJson, Enqueue and the flush do not deadlock.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections;

namespace MauiRouteApp
{
    public class AsyncPriorityQueue<T> : IEnumerable<T>
    {
        /// <summary>
        /// Duplicate items share one entry, so enqueuing an item again overwrites the priority
        /// recorded for copies already in the list.
        /// </summary>
        private readonly Dictionary<T, int> _priorityDictionary = new Dictionary<T, int>();
        private readonly Queue<ActionQueueItem> _actionQueueItemQueue = new Queue<ActionQueueItem>();
        private readonly bool _lowerIsHigherPriority;
        private readonly object _lock = new object();
        /// <summary>
        /// The head is the next item out, and equal priorities keep their insertion order.
        /// </summary>
        private readonly LinkedList<T> _linkedList;

        public AsyncPriorityQueue(bool lowerIsHigherPriority = false)
        {
            _lowerIsHigherPriority = lowerIsHigherPriority;

            _linkedList = new LinkedList<T>();
        }

        public int Count
        {
            get
            {
                lock (_lock)
                    return _linkedList.Count;
            }
        }

        /// <summary>
        /// Only stored items are dropped; Dequeue and Peek calls that are still waiting stay queued
        /// and receive the next enqueued item.
        /// </summary>
        public void Clear()
        {
            lock (_lock)
            {
                _priorityDictionary.Clear();
                _linkedList.Clear();
            }
        }

        public Task<T> Dequeue()
        {
            lock (_lock)
            {
                var completionSource = new TaskCompletionSource<T>();

                if (_linkedList.Count > 0)
                {
                    var value = _linkedList.First.Value;

                    _linkedList.RemoveFirst();

                    // A copy still queued keeps the shared priority entry.
                    if (!_linkedList.Contains(value))
                        _priorityDictionary.Remove(value);

                    completionSource.SetResult(value);
                }
                else
                {
                    // With nothing stored, the caller's task stays pending until a later Enqueue
                    // hands it an item.
                    _actionQueueItemQueue.Enqueue(new ActionQueueItem()
                    {
                        TaskCompletionSource = completionSource,
                        IsDequeue = true
                    });
                }

                return completionSource.Task;
            }
        }

        public void Enqueue(T item, int priority)
        {
            lock (_lock)
            {
                // Handle any waiting awaiters.

                if (_actionQueueItemQueue.Count > 0 && FlushActionQueueItemQueue(item))
                {
                    // Item was dequeued by an awaiter.

                    return;
                }

                // Execution gets here when there were no waiters or only Peek waiters, which see
                // the item without consuming it, so the item is still stored.
                _priorityDictionary[item] = priority;

                // Scans from the tail for the last node that ranks at or above the new item, so
                // equal priorities stay first-in first-out. For example, with higher-first
                // ordering and list priorities 5, 3, 3, a new 3 goes after the second 3 and a new
                // 4 goes after the 5.
                for (var node = _linkedList.Last; node != null; node = node.Previous)
                {
                    var itemPriority = _priorityDictionary[node.Value];

                    if (!_lowerIsHigherPriority && itemPriority >= priority)
                    {
                        _linkedList.AddAfter(node, item);

                        return;
                    }
                    else
                    {
                        if (_lowerIsHigherPriority && itemPriority <= priority)
                        {
                            _linkedList.AddAfter(node, item);

                            return;
                        }
                    }
                }

                // No node ranks at or above the new item, so it becomes the head; this also covers
                // the empty list.
                _linkedList.AddFirst(item);
            }
        }

        /// <summary>
        /// Completes queued Peek waiters up to and including the first Dequeue waiter; later
        /// waiters stay queued. Results are set after this method's own lock block, but Enqueue
        /// still holds the lock then, so continuations that run synchronously run inside it.
        /// </summary>
        private bool FlushActionQueueItemQueue(T item)
        {
            var completionSources = new Queue<TaskCompletionSource<T>>();

            var dequeued = false;

            lock (_lock)
            {
                while (_actionQueueItemQueue.Count > 0)
                {
                    var actionQueueItem = _actionQueueItemQueue.Dequeue();

                    completionSources.Enqueue(actionQueueItem.TaskCompletionSource);

                    // Peek waiters only observe the item, so the loop keeps going; a Dequeue
                    // waiter takes the item and ends the loop.
                    if (actionQueueItem.IsPeek)
                        continue;

                    // Item dequeued.

                    dequeued = true;

                    break;
                }
            }

            while (completionSources.Count > 0)
                completionSources.Dequeue().SetResult(item);

            return dequeued;
        }

        public void FromJson(string json)
        {
            lock (_lock)
            {
                Clear();

                var jObject = JObject.Parse(json);

                foreach (var (jKey, jToken) in jObject)
                {
                    // Top-level keys are priorities written as text, the way ToJson writes them; a
                    // non-numeric key makes int.Parse throw.
                    var priority = int.Parse(jKey);

                    var jArray = (JArray)jToken;

                    foreach (JObject itemObject in jArray)
                    {
                        // The __type value picks the concrete type to deserialize, so subclasses
                        // of T come back as themselves.
                        var type = Type.GetType(itemObject.GetValue("__type").ToString());

                        var item = (T)JsonConvert.DeserializeObject(itemObject.ToString(), type);

                        _priorityDictionary[item] = priority;

                        // Items go through Enqueue, so a Dequeue that is waiting at load time
                        // receives a restored item instead of that item being stored.
                        Enqueue(item, priority);
                    }
                }
            }
        }

        /// <summary>
        /// Reads the dictionary under the lock, as writers change it from other threads.
        /// </summary>
        public int GetCountWithPriority(int priority)
        {
            var count = 0;

            lock (_lock)
            {
                foreach (var keyValuePair in _priorityDictionary)
                {
                    if (keyValuePair.Value == priority)
                        count += 1;
                }
            }

            return count;
        }

        public IEnumerator<T> GetEnumerator()
        {
            lock (_lock)
                return _linkedList.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            lock (_lock)
                return _linkedList.GetEnumerator();
        }

        /// <summary>
        /// Throws KeyNotFoundException for an item that is not in the queue.
        /// </summary>
        public int GetPriority(T item)
        {
            lock (_lock)
                return _priorityDictionary[item];
        }

        public void MoveAfter(T item, T target)
        {
            // Moving only within one priority keeps the list sorted; GetPriority also throws here
            // if either item is absent.
            if (GetPriority(item) != GetPriority(target))
                throw new Exception("Only items of the same priority can be moved.");

            lock (_lock)
            {
                if (!_linkedList.Remove(item))
                    return;

                var targetNode = _linkedList.Find(target);

                if (targetNode == null)
                    return;

                _linkedList.AddAfter(targetNode, item);
            }
        }

        public Task<T> Peek()
        {
            lock (_lock)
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
        }

        public bool Remove(T item)
        {
            lock (_lock)
            {
                var removed = _linkedList.Remove(item);

                // Removal targets the first match, and the priority entry is kept while another
                // copy remains.
                if (!_linkedList.Contains(item))
                    _priorityDictionary.Remove(item);

                return removed;
            }
        }

        public string ToJson()
        {
            lock (_lock)
            {
                var jObject = new JObject();

                foreach (var item in _linkedList)
                {
                    var itemObject = JObject.FromObject(item);

                    // Records the runtime type so FromJson can rebuild derived types.
                    itemObject.AddFirst(new JProperty("__type", item.GetType().AssemblyQualifiedName));

                    // Items are grouped under their priority as a string key. Walking the list in
                    // dequeue order keeps each group in queue order, which FromJson replays. For
                    // example, A(5), C(5), B(3) is written as {"5":[A,C],"3":[B]}.
                    var priority = _priorityDictionary[item].ToString();

                    if (!jObject.ContainsKey(priority))
                        jObject[priority] = new JArray();

                    ((JArray)jObject[priority]).Add(itemObject);
                }

                return jObject.ToString(Formatting.None);
            }
        }

        private class ActionQueueItem
        {
            public TaskCompletionSource<T> TaskCompletionSource;
            public bool IsDequeue;
            public bool IsPeek;
        }
    }
}
