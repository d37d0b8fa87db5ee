/*
 * Windows service that starts a DLLController 45 seconds after the service starts and stops it
 * when the service stops. A static one-shot timer and the static controller are shared by the
 * callbacks and guarded by locking on the timer. If the start attempt fails, the controller is
 * disposed and no retry is scheduled.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.ServiceProcess;
using System.Threading;
using log4net;

namespace dllController
{
    public class egaissrv : ServiceBase
    {
        private System.ComponentModel.IContainer components = null;
        static Timer tmr = new Timer(OnTimerTick);
        static DLLController dll = null;

        public egaissrv()
        {
            InitializeComponent();

            logger.InitLogger();            
        }

        protected override void OnStart(string[] args)
        {
            // Single tick after 45000 ms; a period of -1 means it does not repeat.
            tmr.Change(45000, -1);
            logger.Log.Debug(@"Start service.");
        }


        protected override void OnStop()
        {
            lock (tmr)
            {
                tmr.Change(-1, -1);
                if (dll != null)
                {
                    dll.Stop();
                    dll = null;
                }
            }
        }

        static void OnTimerTick(object data)
        {
            lock (tmr)
            {
                dll = new DLLController();
                try
                {
                    dll.Start();
                }
                catch
                {
                    // Dispose unloads any domain that Start created before it failed.
                    dll.Dispose();
                    dll = null;
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            if (disposing)
            {           
                if (dll != null)
                {
                    dll.Dispose();
                    dll = null;
                }
                // The timer is static, so disposing it here leaves it unusable for any later
                // instance in the process.
                tmr.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.ServiceName = @"egaissrv";
        }
    }//class
}//namespace
