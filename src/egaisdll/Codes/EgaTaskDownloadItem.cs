/*
 * One link in a chain that installs files into the DLL folder. Each link downloads the file its
 * node describes, checks it, moves it into place, and then starts the next link with the outcome.
 * A failure passes false down the chain, so later links skip their work and the final link reports
 * failure. Links run one after another, because a link that starts a download starts the next link
 * only from its download callback.
 */
using System;
using System.IO;
using System.Xml;

namespace Zensania.Queue
{
    class EgaTaskDownloadItem: IDisposable, IEgaDownloadItem
    {
        private EgaController ctrl;
        private XmlNode preNode;
        private IEgaDownloadItem nextItem;
        private EgaHtmlItemS3 s3;

        public EgaTaskDownloadItem(EgaController _ctrl, XmlNode _preNode, IEgaDownloadItem _nextItem)
        {
            ctrl = _ctrl;
            preNode = _preNode;
            nextItem = _nextItem;
        }

        public void Dispose()
        {
            // Disposing a link disposes every link after it, so disposing the head tears down the
            // whole chain.
            if (null != nextItem)
            {
                nextItem.Dispose();
                nextItem = null;
            }
            ctrl = null;
            preNode = null;
            if (null != s3)
            {
                s3.Dispose();
                s3 = null;
            }
        }

        /// <summary>
        /// Returns false when url or fname is missing. Returns true with goNext true when the
        /// target already exists and no override child has text, keeping the existing file. Returns
        /// true with goNext false once a download is queued.
        /// </summary>
        private bool _CheckAndDownload(out bool goNext)
        {
            goNext = true;
            string url = preNode["url"]?.InnerText;
            string fname = preNode["fname"]?.InnerText;

            if (string.IsNullOrWhiteSpace(url))
            {
                logger.Log.Debug("TaskDownloadItem: пустой параметр url");
                return false;
            }
            if (string.IsNullOrWhiteSpace(fname))
            {
                logger.Log.Debug("TaskDownloadItem: пустой параметр fname");
                return false;
            }
            // The target path is resolved against the DLL folder.
            fname = Path.Combine(logger.dirPath, fname);
            if (string.IsNullOrWhiteSpace(preNode["override"]?.InnerText))
            {
                if(File.Exists(fname))
                {
                    logger.Log.DebugFormat("TaskDownloadItem: файл уже существует: {0}", fname);
                    return true;
                }
            }
            logger.Log.InfoFormat("TaskDownloadItem: скачиваем обновление: {0}", url);
            s3 = new EgaHtmlItemS3("updateitem-", url, this.S3Callback, "bin", true);
            ctrl.Queue.Enqueue(s3);
            goNext = false;
            return true;
        }

        public void Start(bool success)
        {
            bool goNext = true;
            if (success)
            {
                success = _CheckAndDownload(out goNext);
            }
           // When a download was queued, the next link is started later from S3Callback instead.
           if(goNext && (null != nextItem))
            {
                nextItem.Start(success);
            }
        }

        private void S3Callback(bool success, string fName)
        {
            if (!success)
            {
                logger.Log.DebugFormat("TaskDownloadItem: не удалось загрузить обновление в файл {0}", fName);
                if (null != nextItem)
                {
                    nextItem.Start(false);
                }
                return;
            }
            logger.Log.InfoFormat("TaskDownloadItem: обновление загружено в файл {0}", fName);
            try
            {
                string fname = preNode["fname"]?.InnerText;
                if (string.IsNullOrWhiteSpace(fname))
                {
                    logger.Log.Debug("TaskDownloadItem: пустой параметр fname");
                    if (null != nextItem)
                    {
                        nextItem.Start(false);
                    }
                    return;
                }
                // A file that fails EgaTaskUpdate._FileCheckSizeHash for this node is deleted,
                // ignoring delete errors, and the chain continues with false.
                if(!EgaTaskUpdate._FileCheckSizeHash(fName, preNode))
                {
                    logger.Log.DebugFormat("TaskDownloadItem: сбой при загрузке {0}", fName);
                    if (null != nextItem)
                    {
                        nextItem.Start(false);
                    }
                    try
                    {
                        File.Delete(fName);
                    }
                    catch
                    {
                    }
                    return;
                }
                fname = Path.Combine(logger.dirPath, fname);
                logger.Log.InfoFormat("TaskDownloadItem: Файл назначения {0}", fname);
                try
                {
                    // An existing target is removed first because File.Move does not overwrite. If
                    // the removal fails it is only logged, and the Move below then throws into the
                    // outer catch, which passes false on.
                    if (File.Exists(fname))
                    {
                        File.Delete(fname);
                    }
                }
                catch(Exception exp)
                {
                    logger.Log.Error("!Update: ошибка при удалении", exp);
                }
                File.Move(fName, fname);
                logger.Log.InfoFormat("TaskDownloadItem: установлен файл {0}", fname);
                if (null != nextItem)
                {
                    nextItem.Start(true);
                }
            }
            catch (Exception exp)
            {
                logger.Log.Error("!Update: не удалось обновить!", exp);
                if (null != nextItem)
                {
                    nextItem.Start(false);
                }
            }
        }
    }
}
