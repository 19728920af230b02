/*
 * Runs queued actions one at a time on the synchronization context captured at construction,
 * driven by a background thread that is gated by a manual-reset event. The worker peeks at the
 * queue head, posts a "process" item to the context, where it is dequeued and run, and waits until
 * ItemProcessed signals before looking again. A "stop" item is removed and ends the worker loop.
 */
using System;
using System.Threading;
using System.Collections.Generic;

namespace NationalInstruments.WIFCore.Utilities
{
    public class ProcessSerializer
    {
        SynchronizationContext _context;
        Thread _qProcessor = new Thread(new ParameterizedThreadStart(Process));
        /// <summary>
        /// Starts signaled so the worker examines the first item at once; each loop pass resets it.
        /// </summary>
        ManualResetEvent _event = new ManualResetEvent(true);
        Queue<QElement> _queue = new Queue<QElement>();


        public ProcessSerializer()
        {
            // Posted actions run on whatever context the constructing thread had.
            _context = SynchronizationContext.Current;

            _qProcessor.Start(this);
        }

        public void Enqueue(QElement el)
        {
            // The queue is shared by the caller, the worker thread and the UI thread.
            lock (_queue)
            {
                _queue.Enqueue(el);
            }
        }

        public class QElement
        {
                public string op;
                public Action action;
        }

        QElement Dequeue()
        {
            lock (_queue)
            {
                return _queue.Dequeue();
            }
        }

        /// <summary>
        /// Call after each posted action finishes; until then the worker stays blocked in WaitOne
        /// and no later item runs.
        /// </summary>
        public void ItemProcessed()
        {
            _event.Set();
        }

        static void Process(object o)
        {
            ProcessSerializer serializer = o as ProcessSerializer;

            bool running = true;

            while (running)
            {
                try
                {
                    serializer._event.WaitOne();
                    serializer._event.Reset();

                    QElement head;
                    lock (serializer._queue)
                    {
                        // Peek leaves the item queued for UIThreadCallback to dequeue; on an empty
                        // queue it throws InvalidOperationException.
                        head = serializer._queue.Peek();
                    }

                    if (head.op == "process" && (head.action != null))
                    {
                        serializer._context.Post(UIThreadCallback, serializer);
                        
                    }
                    else if (head.op == "stop") 
                        {
                            running = false;
                            serializer.Dequeue();
                        }
                }
                catch (InvalidOperationException)
                {
                    // Empty queue: re-signal and retry, polling every 500 ms until an item
                    // arrives.
                    serializer._event.Set();
                    Thread.Sleep(500);
                }
            }
        }

        static void UIThreadCallback(object state)
        {
            ProcessSerializer serializer = state as ProcessSerializer;

            if (serializer != null)
            {
                QElement el = serializer.Dequeue();
                el.action();
            }
        }
    }
}
