/*
 * Runs one periodic query for a request code as a cycle of three steps. S1 sends the query, S2
 * waits for the parser to report the reply ticket, and S3 downloads the reply and mails it along
 * with the controller's base data. The state field records the current step, and each callback
 * checks it, so a late or out-of-order reply restarts the cycle instead of advancing it. All work
 * runs under the task timer's lock, and methods named __LOCK_ expect that lock to be held. The
 * one-shot timer only starts S1; every outcome schedules the next start through __LOCK_Restart.
 */
using System;
using System.Text.RegularExpressions;
using System.Threading;

namespace Zensania.Queue
{
    internal class EgaTask: IDisposable
    {
        /// <summary>
        /// Delays in seconds: 300 after an error, 3900 after a delivered reply for codes other than
        /// 24, and 43560 after one for code 24. cTask24RestartLong acts as a 60-second multiplier
        /// in UidCallback.
        /// </summary>
        private const int cTaskRestartDef = 300;
        private const int cTaskRestartNew = 3900;
        private const int cTask24RestartLong = 60;
        private const int cTask24RestartNew = 43560;

        private EgaTaskState state;
        private int reqID;
        private string fsrarID;
        private EgaController ctrl;
        private Timer tmr;
        private EgaHtmlItemS1 s1;
        private EgaHtmlItemS3 s3;

        public EgaTask(int req_ID, string fsrar_ID, EgaController _ctrl)
        {
            reqID = req_ID;
            fsrarID = fsrar_ID;
            ctrl = _ctrl;
            state = EgaTaskState.etBeforeS1;
            tmr = new Timer(this.OnTimerTick);
            // state is set first, so __LOCK_AllClose inside finds nothing open. The first S1
            // starts 15 seconds later.
            this.__LOCK_Restart(15);
        }

        public void Dispose()
        {
            lock(tmr)
            {
                tmr.Dispose();
                this.__LOCK_AllClose();
                // Marking etDisposing makes every callback that arrives afterward return without
                // touching ctrl, which is nulled here.
                state = EgaTaskState.etDisposing;
                ctrl = null;
            }
        }

        private void OnTimerTick(object data)
        {
            lock (tmr)
            {
                // A tick in any other state means a cycle is already running, so it is ignored.
                if(state != EgaTaskState.etBeforeS1)
                {
                    return;
                }
                s1 = new EgaHtmlItemS1(reqID, fsrarID, this.S1Callback);
                ctrl.Queue.Enqueue(s1);
                state = EgaTaskState.etS1Waiting;
            }
        }

        /// <summary>
        /// Releases the item of the current step before returning to etBeforeS1. The timer then
        /// fires once after timerSec seconds.
        /// </summary>
        private void __LOCK_Restart(int timerSec = cTaskRestartDef)
        {
            this.__LOCK_AllClose();
            state = EgaTaskState.etBeforeS1;
            tmr.Change(timerSec * 1000, -1);
        }

        private void __LOCK_AllClose()
        {
            switch (state)
            {
                case EgaTaskState.etS1Waiting:
                    this.__LOCK_S1Close();
                    break;
                case EgaTaskState.etS2Waiting:
                    this.__LOCK_S2Close();
                    break;
                case EgaTaskState.etS3Waiting:
                    this.__LOCK_S3Close();
                    break;
            }
        }

        private void __LOCK_S1Close()
        {
            if (null != s1)
            {
                s1.Dispose();
                s1 = null;
            }
        }

        private void __LOCK_S2Close()
        {
        }

        private void __LOCK_S3Close()
        {
            if (null != s3)
            {
                s3.Dispose();
                s3 = null;
            }
        }

        private void S1Callback(bool success, string UID)
        {
            lock (tmr)
            {
                if (state == EgaTaskState.etDisposing)
                {
                    return;
                }
                if (state != EgaTaskState.etS1Waiting)
                {
                    logger.Log.ErrorFormat("Task-{0}: S1Callback state={1}", reqID, state);
                    this.__LOCK_Restart();
                    return;
                }
                if(!success)
                {
                    int rds = cTaskRestartDef;
                    if(null != UID)
                    {
                        Regex rgx = new Regex(@"Повторите отправку документа через (\d+) сек", RegexOptions.Singleline | RegexOptions.IgnoreCase);
                        Match m = rgx.Match(UID);
                        // The delay is the number of seconds named in the error text plus 5, kept
                        // within 15..300. For example, 40 gives 45, 5 gives 15 and 600 gives 300.
                        // Text without that phrase keeps the default of 300.
                        if((success = m.Success) && int.TryParse(m.Groups[1].Value, out rds))
                        {
                            rds += 5;
                            if (rds < 15)
                            {
                                rds = 15;
                            }
                            else if (rds > cTaskRestartDef)
                            {
                                rds = cTaskRestartDef;
                            }
                        }
                    }
                    logger.Log.DebugFormat("Task-{0}: повтор запрос через (сек): {1}", reqID, rds);
                    this.__LOCK_Restart(rds);
                    return;
                }
                // Disposing s1 here runs inside s1's own callback, which holds s1's lock on this
                // thread. Monitor locks are re-entrant, so this does not block.
                this.__LOCK_S1Close();
                ctrl.Parser.AddItem(UID, this.UidCallback);
                logger.Log.InfoFormat("Task-{0}: успешный запрос, ID={1}", reqID, UID);
                state = EgaTaskState.etS2Waiting;
            }
        }

        private void UidCallback(bool notTicket, string url)
        {
            lock (tmr)
            {
                if (state == EgaTaskState.etDisposing)
                {
                    return;
                }
                if (state != EgaTaskState.etS2Waiting)
                {
                    logger.Log.ErrorFormat("Task-{0}: UidCallback state={1}", reqID, state);
                    this.__LOCK_Restart();
                    return;
                }
                // A false notTicket reschedules the whole cycle. Codes other than 24 wait 65 minus
                // the current minute, clamped to 5..35, times 60 seconds: at minute 50 that is 900
                // s, at minute 10 it is 2100 s, and at minute 62 it is 300 s. Code 24 waits 60 ×
                // 60 = 3600 s.
                if (!notTicket)
                {
                    int rds;
                    if (reqID != 24)
                    {
                        rds = 65 - DateTime.Now.Minute;
                        if (rds > 35)
                        {
                            rds = 35;
                        }
                        else if (rds < 5)
                        {
                            rds = 5;
                        }
                    }
                    else
                    {
                        rds = cTask24RestartLong;
                    }
                    logger.Log.DebugFormat("Task-{0}: Повтор запроса через (сек): {1}, тикет ответа: {2}", reqID, cTask24RestartLong * rds, url);
                    this.__LOCK_Restart(cTask24RestartLong * rds);
                    return;
                }
                this.__LOCK_S2Close();
                logger.Log.InfoFormat("Task-{0}: запрос обработан, адрес ответа: {1}", reqID, url);
                // The file prefix carries the code and the ID, for example task12-<ID>-.
                s3 = new EgaHtmlItemS3(string.Format("task{0}-{1}-", reqID, fsrarID), url, this.S3Callback); 
                ctrl.Queue.Enqueue(s3);
                state = EgaTaskState.etS3Waiting;
            }
        }

        private void S3Callback(bool success, string fName)
        {
            string fDeleteMe = null;
            lock (tmr)
            {
                if (state == EgaTaskState.etDisposing)
                {
                    return;
                }
                if (state != EgaTaskState.etS3Waiting)
                {
                    logger.Log.ErrorFormat("Task-{0}: S3Callback state={1}", reqID, state);
                    this.__LOCK_Restart();
                    return;
                }
                if (!success)
                {
                    logger.Log.DebugFormat("Task-{0}: не удалось загрузить ответ в файл {1}", reqID, fName);
                    // A failed download may leave a partial file, so its path is kept for deletion
                    // after the lock is released.
                    fDeleteMe = fName;
                    this.__LOCK_Restart();
                }
                else
                {
                    logger.Log.InfoFormat("Task-{0}: ответ загружен в файл {1}", reqID, fName);
                    // The subject carries the ID and code, and the body carries the service
                    // version and the current base data. The downloaded file's path is handed to
                    // the mail item.
                    ctrl.Mails.Enqueue(new MailQueueItem(
                        string.Format("Ega_srvc: ID-{0} Task-{1}", fsrarID, reqID),
                        string.Format("ID: {0}" + Environment.NewLine + Environment.NewLine +
                        "Task:{1}  Версия сервиса: {2}" + Environment.NewLine +
                        "{3}", fsrarID, reqID, logger.version, ctrl.BaseData),
                        fName));
                    int rds = reqID == 24 ? cTask24RestartNew : cTaskRestartNew;
                    logger.Log.InfoFormat("Task-{0}: новый запрос через (сек): {1}", reqID, rds);
                    this.__LOCK_Restart(rds);
                }
            }
            // Runs outside the lock; a failed delete is only logged.
            if (!string.IsNullOrWhiteSpace(fDeleteMe))
            {
                try
                {
                    System.IO.File.Delete(fDeleteMe);
                }
                catch (Exception exp)
                {
                    logger.Log.Error(string.Format("Task-{0}: no file to delete", reqID), exp);
                }
            }
        }
    }
}
