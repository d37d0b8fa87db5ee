/*
 * Runs IHtmlQueueItem requests one at a time on a single background thread over a shared
 * HttpClient. Enqueue adds an item and pulses the waiting thread. DoThread dequeues, and DoItem
 * either GETs or posts a multipart file depending on GetParams, then hands the response, or null
 * on error, to Proceed. Abort sets a flag, wakes the thread and cancels in-flight requests; after
 * that, enqueued items are dropped and Proceed is no longer called.
 */
using Zensania.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net.Http;
using System.Threading;

namespace Zensania.Queue
{
    /// <summary>
    /// Интерфейс элемента очереди
    /// </summary>
    public interface IHtmlQueueItem
    {
        /// <summary>
        /// A blank fileName or empty fileData selects a GET; DoItem does not read timeout.
        /// </summary>
        void GetParams(out string url, out string fileName, out string fileData, out TimeSpan timeout);
        /// <summary>
        /// Receives null on failure; the response is disposed when Proceed returns, so any content
        /// must be read during the call.
        /// </summary>
        void Proceed(HttpResponseMessage response);
    }
    /// <summary>
    /// ecabinet queue
    /// </summary>
    public class HtmlQueue : IDisposable
    {
        private const int cThreadStepWait = 15000;
        private Thread thread;
        private Queue<IHtmlQueueItem> queue;
        private HttpClient client;
        /// <summary>
        /// Volatile because DoItem reads it outside the lock.
        /// </summary>
        private volatile bool aborting;
        public HtmlQueue(string baseAddr)
        {
            queue = new Queue<IHtmlQueueItem>();
            client = new HttpClient();
            client.BaseAddress = new Uri(baseAddr);
            thread = new Thread(DoThread);
            thread.Priority = ThreadPriority.BelowNormal;
            thread.Start();
        }
        public void Dispose()
        {
            lock (queue)
            {
                queue.Clear();
                Abort();
                client.Dispose();
            }
            // Waits up to 30 s for the worker to finish its current item.
            if (!thread.Join(30000))
            {
                thread.Abort();
            }
        }
        public void Abort()
        {
            lock (queue)
            {
                aborting = true;
                Monitor.Pulse(queue);
            }
            // Cancels in-flight requests, so a blocked .Result throws and the worker can reach the
            // abort check.
            client.CancelPendingRequests(); // технология!! оказывается работает
        }
        public void Enqueue(IHtmlQueueItem item)
        {
            if (item == null) return;
            lock (queue)
            {
                // Items enqueued after Abort are silently dropped.
                if (aborting == false)
                {
                    queue.Enqueue(item);
                    Monitor.Pulse(queue);
                }
            }
        }
        // внутренности
        private void DoThread()
        {
            while (true)
            {
                IHtmlQueueItem item = null;
                lock (queue)
                {
                    while (queue.Count == 0 && aborting == false)
                    {
                        // Wakes at least every 15 s; the loop re-checks both conditions, so
                        // timeouts and spurious wakes are harmless.
                        Monitor.Wait(queue, cThreadStepWait);
                    }
                    if (aborting == false)
                    {
                        item = queue.Dequeue();
                    }
                }
                // Null only when aborting, which ends the worker.
                if (item == null)
                {
                    thread.Abort();
                    return;
                }
                DoItem(item);
            }
        }
        private void DoItem(IHtmlQueueItem item)
        {
            item.GetParams(out string url, out string fileName, out string fileData, out TimeSpan timeout);
            HttpResponseMessage response = null;
            try
            {
                if (string.IsNullOrEmpty(fileData) || string.IsNullOrWhiteSpace(fileName)) // fileData может быть string.Empty
                {
                    // Completes once the headers arrive; the body is read later, inside Proceed.
                    response = client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead).Result;
                }
                else
                {
                    using (var content = new MultipartFormDataContent())
                    {
                        // The data is sent UTF-8 encoded as a form part named "xml_file" with the
                        // given file name.
                        content.Add(new ByteArrayContent(Encoding.UTF8.GetBytes(fileData)), "xml_file", fileName);
                        response = client.PostAsync(url, content).Result;
                    }
                }
            }
            catch (Exception ex)
            {
                response = null;
                logger.Log.Error("Queue: post/get", ex);
            }
            finally
            {
                if (aborting == false)
                {
                    // A using statement accepts null, so a failed request still reaches Proceed
                    // with null.
                    using (response)
                    {
                        item.Proceed(response);
                    }
                }
            }
        }
    }
}
