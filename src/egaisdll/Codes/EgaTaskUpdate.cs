/*
 * Periodically checks a remote update.ver document for a newer build of the library and downloads
 * and verifies it. A one-shot timer fires OnTimerTick, which enqueues an EgaHtmlItemUpdate request
 * into the controller's queue. S1Callback picks a matching update node, wraps the main download in
 * one EgaTaskDownloadItem per "pre" node, and starts the chain. S3Callback checks the downloaded
 * file's size and MD5 and passes it to the controller's StartUpdate. Every state change happens
 * under lock(tmr), and every failure re-arms the timer through __LOCK_Restart, which first closes
 * whichever source is active.
 */
using Zensania.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Net.Http;
using System.Xml;
using System.Threading;
using System.Security.Cryptography;

namespace Zensania.Queue
{
    delegate void DoUpdateCallback(string filePath);
    delegate void EgaHtmlCallbackS1(bool success, string UID);
    delegate void EgaHtmlCallbackS3(bool success, string fName);
    /// <summary>
    /// Signature of S3Callback: the success flag, the update node whose size and md5 children are
    /// checked against the file, and the downloaded file name.
    /// </summary>
    delegate void EgaTaskDownloadCallback(bool success, XmlNode updateNode, string fName);

    /// <summary>
    /// S1Callback builds a chain of these and calls Start(true) on the outermost one; Dispose is
    /// how __LOCK_S3Close drops the chain.
    /// </summary>
    interface IEgaDownloadItem : IDisposable
    {
        void Start(bool success);
    }

    #region EgaTaskUpdate

    /// <summary>
    /// Signature of S1Callback: the success flag and the parsed update.ver document.
    /// </summary>
    delegate void EgaHtmlCallbackUpdate(bool success, XmlDocument xDoc);
    
    // Задача на получение обновления и извлечение его из архива
    // Ошибка = таймерный рестарт, старт сбрасывает все активные таймеры
       
    enum EgaTaskState
    {
        /// <summary>
        /// Callbacks that find this state return at once without touching the timer.
        /// </summary>
        etDisposing = 0,
        /// <summary>
        /// OnTimerTick starts a request only in this state.
        /// </summary>
        etBeforeS1,
        etS1Waiting,
        etS2Waiting,
        etS3Waiting,
    };
    class EgaTaskUpdate : IDisposable
    {
        /// <summary>
        /// Retry delay in seconds (30 minutes), used after errors, malformed replies and failed
        /// downloads.
        /// </summary>
        private const int cTaskRestartDef = 1800;
        /// <summary>
        /// Delay in seconds (6 hours), used when no newer version exists and after a successful
        /// download.
        /// </summary>
        private const int cTaskRestartNew = 21600;

        /// <summary>
        /// Read and written only under lock(tmr); the callbacks use it to reject replies that
        /// arrive out of turn.
        /// </summary>
        private EgaTaskState state;
        private EgaController ctrl; // надо для стартовой процедуры обновления
        // task-timer
        private System.Threading.Timer tmr;
        // sources
        private EgaHtmlItemUpdate s1;
        /// <summary>
        /// Holds the outermost item of the download chain built in S1Callback.
        /// </summary>
        private IEgaDownloadItem s3;
        // ctor&dtor *********************************************************

        public EgaTaskUpdate(EgaController _ctrl)
        {
            ctrl = _ctrl;
            state = EgaTaskState.etBeforeS1;
            // timer
            tmr = new System.Threading.Timer(this.OnTimerTick);
            // The timer is created without a due time, so nothing fires until this first arm: 90 s
            // in debug builds, 900 s otherwise.
            if (logger.debugVer)
            {
                __LOCK_Restart(90);
            }
            else
            {
                __LOCK_Restart(900);
            }
        }
        /// <summary>
        /// The timer is disposed and the state set to etDisposing under the same lock, so a
        /// callback already waiting on the lock returns without acting.
        /// </summary>
        public void Dispose()
        {
            lock (tmr)
            {
                // __LOCK_AllClose must run before the state is overwritten, because it decides
                // what to dispose from the current state.
                tmr.Dispose();
                // sources
                __LOCK_AllClose();
                state = EgaTaskState.etDisposing;
                // other
                ctrl = null;
            }
        }
        // tick *************************************************************
        private void OnTimerTick(object data)
        {
            lock (tmr)
            {
                // Ticks in any other state are ignored, so a request already in flight is never
                // duplicated.
                if (state != EgaTaskState.etBeforeS1) return;
                s1 = new EgaHtmlItemUpdate(S1Callback);
                // The state advances to etS1Waiting even if ctrl or its Queue is null.
                ctrl?.Queue?.Enqueue(s1);
                state = EgaTaskState.etS1Waiting;
            }
        }
        /// <summary>
        /// The __LOCK_ prefix means the caller holds lock(tmr); the constructor calls it before the
        /// timer has been armed.
        /// </summary>
        private void __LOCK_Restart(int timerSec = cTaskRestartDef)
        {
            __LOCK_AllClose();
            state = EgaTaskState.etBeforeS1;
            // A period of -1 makes the timer one-shot, so each cycle has to be re-armed; seconds
            // become milliseconds, e.g. 1800 becomes 1,800,000.
            tmr.Change(timerSec * 1000, -1);
        }
        /// <summary>
        /// Closes only the source that matches the current state; in etBeforeS1 and etDisposing
        /// nothing is closed.
        /// </summary>
        private void __LOCK_AllClose()
        {
            switch (state)
            {
                case EgaTaskState.etS1Waiting:
                    __LOCK_S1Close();
                    break;
                case EgaTaskState.etS2Waiting:
                    __LOCK_S2Close();
                    break;
                case EgaTaskState.etS3Waiting:
                    __LOCK_S3Close();
                    break;
            }
        }
        private void __LOCK_S1Close()
        {
            s1?.Dispose();
            s1 = null;
        }
        private void __LOCK_S2Close()
        {
        }
        private void __LOCK_S3Close()
        {
            s3?.Dispose();
            s3 = null;
        }

        private XmlNode __LOCK_SelectUpdate(XmlDocument xDoc, string suffix, out int timeout, out string logMsg)
        {
            XmlNode xNode = xDoc.SelectSingleNode($"//updates/{suffix}[@name='egaisdll.dll']");
            logMsg = null;
            // формат
            if (xNode == null)
            {
                logMsg = string.Format("Task-Update: неверный формат update.ver ({1}), повтор запроса через (сек): {0}", cTaskRestartDef, suffix);
                timeout = cTaskRestartDef;
                return null;
            }
            // версия
            XmlElement xEle = xNode["version"];
            if (xEle == null)
            {
                logMsg = string.Format("Task-Update: не найдена запись version, повтор запроса через (сек): {0}", cTaskRestartDef);
                timeout = cTaskRestartDef;
                return null;
            }
            try
            {
                // The System.Version constructor throws on a malformed string, which lands in the
                // catch below.
                System.Version ver = new System.Version(xEle.InnerText);
                if (ver <= logger.version)
                {
                    logMsg = string.Format("Task-Update: нет новой версии, повтор запроса через (сек): {0}", cTaskRestartNew);
                    timeout = cTaskRestartNew;
                    return null;
                }
            }
            catch (Exception ex)
            {
                // In this case logMsg stays null, so S1Callback logs its fallback text instead.
                logger.Log.Error("Task-Update: ошибочный формат версии", ex);
                timeout = cTaskRestartDef;
                return null;
            }
            // url
            xEle = xNode["url"];
            if (string.IsNullOrWhiteSpace(xEle?.InnerText))
            {
                logMsg = string.Format("Task-Update: не найдена запись url, повтор запроса через (сек): {0}", cTaskRestartDef);
                timeout = cTaskRestartDef;
                return null;
            }
            timeout = 0;
            return xNode;
        }

        // callback-sources ***************************************************

        // success - положительный ответ на запрос update.ver
        private void S1Callback(bool success, XmlDocument xDoc)
        {
            lock (tmr)
            {
                if (state == EgaTaskState.etDisposing) return;

                // A reply that arrives in an unexpected state restarts the whole cycle after 30
                // minutes.
                if (state != EgaTaskState.etS1Waiting)
                {
                    // внутренняя ошибка
                    logger.Log.ErrorFormat("Task-Update: S1Callback state={0}", state);
                    __LOCK_Restart(cTaskRestartDef); // повтор через cTaskRestartDef
                    return;
                }

                // The request source is not closed here; __LOCK_Restart closes it, because the
                // state is still etS1Waiting.
                if (!success) // пустой ответ
                {
                    logger.Log.DebugFormat("Task-Update: повтор запроса через (сек): {0}", cTaskRestartDef);
                    __LOCK_Restart(cTaskRestartDef);
                    return;
                }

                // убить s1
                __LOCK_S1Close();

                // есть xml-ответ - найти подходящее обновление
                int timeout = cTaskRestartDef;
                string logMsg = null;
                XmlNode xNode = null;
                // debug
                if (logger.debugVer)
                {
                    // Debug builds try the "itemdebug" entry first; if that fails, the regular
                    // "item" lookup below overwrites both timeout and logMsg.
                    xNode = __LOCK_SelectUpdate(xDoc, "itemdebug", out timeout, out logMsg);
                    if (xNode == null)
                    {
                        logger.Log.DebugFormat("Нет debug-обновления: {0}", logMsg);
                    }
                }
                // user
                if (xNode == null)
                {
                    xNode = __LOCK_SelectUpdate(xDoc, "item", out timeout, out logMsg);
                }
                // конец
                if (xNode == null)
                {
                    logger.Log.Debug(logMsg ?? "Task-Update: неизвестная ошибка");
                    // The delay comes from the last lookup, e.g. 21600 when the version is not
                    // newer, or 1800 when the format is bad.
                    __LOCK_Restart(timeout);  // повтор через индуцируемый timeout
                    return;
                }

                // нашли
                s3 = new EgaTaskDownload(ctrl, xNode, S3Callback);
                // url updXXX.zip есть всегда - добавить pre-файлы ...
                var preNodes = xNode.SelectNodes("pre");
                // Each "pre" node wraps the chain built so far, so with pre nodes A and B the
                // outermost item is B's, holding A's, holding the main download.
                foreach (XmlNode xItem in preNodes)
                {
                    s3 = new EgaTaskDownloadItem(ctrl, xItem, s3);
                }
                // запуск скачивания
                state = EgaTaskState.etS3Waiting;
                // The state is set before Start, so a callback raised synchronously on this thread
                // (lock is re-entrant) finds etS3Waiting.
                s3.Start(true);
            }
        }

        // success - загрузили файл upd
        private void S3Callback(bool success, XmlNode updateNode, string fName)
        {
            // The decisions are made under the lock, but the hashing and file deletion below run
            // after it is released.
            string killFName = null;
            bool run = false;
            lock (tmr)
            {
                if (state == EgaTaskState.etDisposing) return;

                if (state != EgaTaskState.etS3Waiting)
                {
                    // внутренняя ошибка
                    logger.Log.ErrorFormat("Task-Update: S3Callback state={0}", state);
                    __LOCK_Restart(cTaskRestartDef); // повтор через cTaskRestartDef
                }
                else if (!success) // пустой ответ
                {
                    // A blank name means there is no partial file to delete.
                    if (string.IsNullOrWhiteSpace(fName))
                    {
                        logger.Log.Debug("Task-Update: ошибка при загрузке обновлений");
                    }
                    else
                    {
                        logger.Log.DebugFormat("Task-Update: не удалось загрузить обновление в файл {0}", fName);
                        killFName = fName;
                    }
                    __LOCK_Restart(cTaskRestartDef);
                }
                else
                {
                    // загружен нормальный файл - может быть в частности и синонимом обновления в текущем запуске
                    run = true;
                    logger.Log.InfoFormat("Task-Update: обновление загружено в файл {0}", fName);
                    // The cycle restarts even on success, so the next check comes 6 hours later
                    // whatever StartUpdate does.
                    __LOCK_Restart(cTaskRestartNew); // теперь почти всегда должна быть одна синхронизация в 6 часов
                }
            }

            // вне критической секции
            if (run)
            {
                // Checked outside the lock, so hashing a large file does not block ticks or
                // Dispose.
                if (_FileCheckSizeHash(fName, updateNode))
                {
                    ctrl?.StartUpdate(fName);
                }
                else
                {
                    // A file that fails the size or hash check is deleted like a failed download.
                    killFName = fName;
                }
            }
            // потенциальное удаление нового файла
            if (!string.IsNullOrWhiteSpace(killFName))
            {
                try
                {
                    File.Delete(killFName);
                }
                catch (Exception ex)
                {
                    logger.Log.Error("Task-Update: del file", ex);
                }
            }
        }

        /// <summary>
        /// Returns false when the file is missing or empty, when a positive expected size differs
        /// from the actual size, or when an md5 is given and does not match the file's hash
        /// (case-insensitive). A missing or unparsable size becomes 0 and skips the size check; a
        /// missing md5 skips hashing. For example, size 1024 against a 1000-byte file gives false.
        /// </summary>
        public static bool _FileCheckSizeHash(string fName, XmlNode updateNode)
        {
            long hasSize;
            long wantSize;

            if (!long.TryParse(updateNode["size"]?.InnerText, out wantSize))
            {
                wantSize = 0;
            }
            string wantMd5 = updateNode["md5"]?.InnerText;

            // размер файла
            try
            {
                FileInfo fInfo = new FileInfo(fName);
                hasSize = fInfo.Length;
            }
            catch
            {
                // An unreadable file counts as size 0 and is rejected by the check below.
                hasSize = 0;
            }
            if (hasSize == 0 || (wantSize > 0 && wantSize != hasSize))
            {
                logger.Log.InfoFormat("Task-Update: не совпадает размер ({0}!={1})", wantSize, hasSize);
                return false;
            }

            // хеш эл.подписи
            if (!string.IsNullOrWhiteSpace(wantMd5))
            {
                string hexStr = null;
                try
                {
                    // md5 computing - мое предположение, что md5 вырабатывается несколько экнономичнее, чем sha256
                    using (var md5 = MD5.Create())
                    {
                        using (var stream = File.OpenRead(fName))
                        {
                            // вычисляем хеш
                            byte[] hash = md5.ComputeHash(stream);
                            // в выводе платформы .NET BitConverter.ToString() добавляет тире, которые нам не нужны,
                            // поэтому мы приводим байты к строковому формату путем прямого форматирования
                            StringBuilder sb = new StringBuilder();
                            // Two lowercase hex digits per byte, so a 16-byte MD5 gives a
                            // 32-character string.
                            for (int i = 0; i < hash.Length; i++)
                                sb.Append(hash[i].ToString("x2"));
                            hexStr = sb.ToString();
                        }
                    }
                }
                catch
                {
                    // A null hash never equals the non-blank expected value, so a read failure
                    // rejects the file.
                    hexStr = null;
                }
                if (!StringComparer.OrdinalIgnoreCase.Equals(hexStr, wantMd5))
                {
                    logger.Log.InfoFormat("Task-Update: не совпадает хеш ({0}!={1})", wantMd5, hexStr);
                    return false;
                }
            }

            return true;
        }
    }
    #endregion
}
