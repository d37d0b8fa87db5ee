/*
 * Polls the service root page to learn the FSRAR ID and refresh the base data, then starts the
 * per-request tasks that need that ID. A one-shot timer enqueues the controller itself on the
 * HtmlQueue. Proceed handles the page, reschedules the timer and, when the ID is first found, adds
 * three EgaTask instances. The timer object is also the lock shared by OnTimerTick, Proceed and
 * Dispose. Dispose nulls queue, parser and mails, so later ticks and responses find nothing to act
 * on.
 */
using System;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Collections.Generic;

namespace Zensania.Queue
{
    internal class EgaController: IDisposable, IHtmlQueueItem
    {
        private EgaUidParser parser;
        private HtmlQueue queue;
        private Timer tmr;
        private MailQueue mails;
        /// <summary>
        /// Owns every task it starts, and Dispose disposes each one. The update task is added in
        /// the constructor; the three request tasks are added once the ID is known.
        /// </summary>
        private List<IDisposable> tasks;
        private string fsrarID;
        private DoUpdateCallback callback;
        private EgaBaseData baseData;

        public EgaController(string baseAddr, DoUpdateCallback _callback = null)
        {
            baseData = new EgaBaseData();
            callback = _callback;
            logger.Log.InfoFormat("** Контроллер запущен, версия {0}{1}", logger.version, logger.debugVer ? " (debugVer)" : "");
            tasks = new List<IDisposable>(6);
            mails = new MailQueue();
            queue = new HtmlQueue(baseAddr);
            parser = new EgaUidParser(queue);
            tmr = new Timer(this.OnTimerTick);
            // The first poll runs 15 seconds after construction.
            this.__LOCK_Restart(15);
            tasks.Add(new EgaTaskUpdate(this));
        }

        public void Dispose()
        {
            lock (tmr)
            {
                // The timer is disposed first, so no new tick starts. Nulling queue lets a Proceed
                // already in progress return early.
                tmr.Dispose();
                foreach(IDisposable itm in tasks)
                {
                    itm.Dispose();
                }
                tasks.Clear();
                if (parser != null)
                {
                    parser.Dispose();
                    parser = null;
                }
                if (queue != null)
                {
                    queue.Dispose();
                    queue = null;
                }
                if (mails != null)
                {
                    mails.Dispose();
                    mails = null;
                }
            }
            logger.Log.InfoFormat("** Контроллер остановлен, версия {0}", logger.version);
        }

        private void OnTimerTick(object data)
        {
            lock (tmr)
            {
                // Read into a local under the lock. After Dispose, queue is null and nothing is
                // enqueued.
                HtmlQueue q = queue;
                if (null != q)
                {
                    q.Enqueue(this);
                }
            }
        }

        private void __LOCK_Restart(int timerSec)
        {
            // A period of -1 makes the timer fire once, so each later run must be scheduled again
            // from Proceed.
            tmr.Change(timerSec*1000, -1);
        }

        public void GetParams(out string url, out string fileName, out string fileData, out TimeSpan timeout)
        {
            url = @"/";
            fileName = null;
            fileData = null;
            timeout = new TimeSpan(0, 1, 0);
        }

        public void Proceed(HttpResponseMessage response)
        {
            lock (tmr)
            {
                // Captured before parsing, so the three tasks are added only on the response that
                // first sets fsrarID. Later responses only refresh baseData.
                bool bIdTask = fsrarID == null;
                if(null == queue)
                {
                    return;
                }
                string stringResult = null;
                bool isSuccess = (response != null) && response.IsSuccessStatusCode;
                try
                {
                    if(isSuccess)
                    {
                        stringResult = response.Content.ReadAsStringAsync().Result;
                        if (bIdTask)
                        {
                            // The ID is the digit run after the RSA certificate prefix inside the
                            // home block. If it is absent, the response counts as a failure and is
                            // polled again in 90 seconds, though baseData is still loaded from the
                            // page.
                            Regex rgx = new Regex(@"<div id=""home"".*PKI: FSRAR-RSA-(\d+)\s", RegexOptions.Singleline | RegexOptions.IgnoreCase);
                            Match m = rgx.Match(stringResult);
                            isSuccess = m.Success;
                            if (isSuccess)
                            {
                                fsrarID = m.Groups[1].Value;
                                logger.Log.InfoFormat("** Получен ID: {0}", fsrarID);
                            }
                        }
                        baseData.Load(stringResult);
                        logger.Log.Debug("** Обновлены baseData");
                    }
                }
                catch(Exception exp)
                {
                    isSuccess = false;
                    logger.Log.Error("Controller: GetID", exp);
                }

                if(isSuccess)
                {
                    if(bIdTask)
                    {
                        tasks.Add(new EgaTask(12, fsrarID, this));
                        tasks.Add(new EgaTask(23, fsrarID, this));
                        tasks.Add(new EgaTask(24, fsrarID, this));
                    }
                    // A success polls again in 900 seconds (15 minutes); a failure or exception
                    // polls again in 90.
                    this.__LOCK_Restart(900);
                }
                else
                {
                    this.__LOCK_Restart(90);
                }
            }
        }

        /// <summary>
        /// Forwards a downloaded update file path to the host callback, if one was supplied.
        /// </summary>
        public void StartUpdate(string fName)
        {
            if(null != callback)
            {
                callback(fName);
            }
        }

        public string fsrar_ID
        {
            get { return fsrarID; }
        }

        public EgaUidParser Parser
        {
            get {return parser;}
        }
        public HtmlQueue Queue
        {
            get { return queue; }
        }
        public MailQueue Mails
        {
            get { return mails; }
        }

        public string BaseData
        {
            get { return baseData.AsString();}
        }
    }
}
