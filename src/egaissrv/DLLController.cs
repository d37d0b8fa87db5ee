/*
 * Hosts a component in a separate AppDomain, keeps it running, and swaps in a new file for it when
 * the component asks. Start creates the domain and proxy and arms a periodic timer. Each tick
 * calls Check on the proxy, and a non-blank result is taken as the path of a replacement file.
 * DoUpdate then stops the component, renames the current file to a ".bak" backup, moves the
 * replacement into place and starts again, restoring the backup if that fails. The timer object is
 * also the lock that serialises Start, Stop, Dispose and the tick.
 */
using System;
using System.Threading;
using System.IO;
using Egais.Domens;

namespace dllController
{
    class DLLController : IDisposable
    {
        /// <summary>
        /// Set by Start. Stop clears domain and proxy, while dllPath keeps its last value for
        /// DoUpdate.
        /// </summary>
        AppDomain domain = null;
        ISubDll proxy = null;
        string dllPath = null;
        Timer tmr;

        public DLLController()
        {
            // Created with no due time, so it does not fire until _InitTimer arms it.
            tmr = new Timer(OnTimerTick);
        }

        public void Dispose()
        {
            lock (tmr)
            {
                if (domain != null) Stop();
                tmr.Dispose();
            }
        }
        void _InitTimer()
        {
            // First check 90 seconds after start, then every 60 seconds.
            tmr.Change(new TimeSpan(0, 1, 30), new TimeSpan(0, 1, 0));
        }

        void _StopTimer()
        {
            // -1 for both values disables further callbacks without disposing the timer.
            tmr.Change(-1, -1);
        }

        /// <summary>
        /// Runs outside the lock, but the tick has already stopped the timer, so no second update
        /// can begin meanwhile. For dllPath "x.dll", the old file becomes "x.dll.bak" and s is
        /// moved to "x.dll".
        /// </summary>
        void DoUpdate(string s)
        {
            Stop();
            string file_bak = dllPath + ".bak";
            try
            {
                // A leftover backup is removed first because File.Move fails when the target
                // already exists.
                if (File.Exists(file_bak)) File.Delete(file_bak);
            }
            catch (Exception e)
            {
                logger.Log.Error(@"Update: delete", e);
            }
            try
            {
                File.Move(dllPath, file_bak);
                try
                {
                    File.Move(s, dllPath);
                    Start();
                    logger.Log.Info(@"Update: успешно обновили.");
                }
                catch (Exception e)
                {
                    logger.Log.Error(@"!Update: не удалось обновить!", e);
                    // Start may have created a domain before failing, so it is unloaded again
                    // before restoring.
                    try { Stop(); } catch { }
                    try
                    {
                        try
                        {
                            // Clears whatever now sits at dllPath so the backup can be moved back.
                            if (File.Exists(dllPath)) File.Delete(dllPath);
                            File.Move(file_bak, dllPath);
                        }
                        catch (Exception e1)
                        {
                            logger.Log.Error(@"Update: move-back", e1);
                            Start();
                        };
                        Start();
                        logger.Log.Info(@"Update: откатили обновление.");
                    }
                    catch (Exception e1)
                    {
                        logger.Log.Error(@"!!Update: не удалось откатить!", e1);
                    };
                }
            }
            catch (Exception e2)
            {
                logger.Log.Error(@"Update: move", e2);
                Start();
            }
        }

        public void Start()
        {
            lock (tmr)
            {
                try
                {
                    AppDomainSetup domain_setup = new AppDomainSetup();
                    // Shadow copying runs the assembly from a cached copy, leaving the file on
                    // disk free to be renamed during an update.
                    domain_setup.ShadowCopyFiles = "true";
                    domain_setup.ApplicationBase = AppDomain.CurrentDomain.BaseDirectory;
                    domain = AppDomain.CreateDomain("DLL", null, domain_setup);
                    proxy = (ISubDll)domain.CreateInstanceAndUnwrap("egaisdll", "egaisdll.Egaisdll");
                    // The component's own Start returns the path of its file, which DoUpdate later
                    // replaces.
                    dllPath = proxy.Start();
                    logger.Log.DebugFormat("dllController.Start: {0}", dllPath);
                    _InitTimer();
                }
                catch (Exception e)
                {
                    logger.Log.Error(@"### dllController: Start", e);
                    // Rethrown so the caller can dispose the controller.
                    throw;
                }
            }
        } //Start()

        public void Stop()
        {
            lock (tmr)
            {
                // The timer is disabled first so no tick runs against a proxy that is being torn
                // down.
                _StopTimer();
                try
                {
                    try
                    {
                        proxy?.Stop();
                    }
                    catch (Exception e)
                    {
                        logger.Log.Error(@"### dllController: Stop", e);
                    }
                }
                finally
                {
                    // The proxy is dropped even if its Stop throws, and the domain is still
                    // unloaded afterwards.
                    proxy = null;
                }
                AppDomain.Unload(domain);
                domain = null;
            }
        }

        void OnTimerTick(object data)
        {
            string s=null;
            lock (tmr)
            {
                try
                {
                    s = proxy?.Check();
                }
                catch (Exception e)
                {
                    logger.Log.Error(@"### dllController: Check", e);
                }

                // A null result (no proxy, or Check threw) or a blank one keeps polling.
                if (string.IsNullOrWhiteSpace(s)) return;
                _StopTimer();
            }          
            DoUpdate(s);
        }
    }//class
}
