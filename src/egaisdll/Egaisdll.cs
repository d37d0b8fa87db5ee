/*
 * Entry object a host can call across application domains. Start initializes logging and creates
 * the controller, Stop disposes it, and Check hands over a pending update file path. One lock
 * guards both the controller and the stored path.
 */
using System;
using Egais.Domens;
using Zensania.Queue;

namespace egaisdll
{
    [Serializable]
    public class Egaisdll : MarshalByRefObject, IDisposable, ISubDll
    {
        private object lck = new object();

        private EgaController ctrl;
        private string filePath;


        public void Dispose()
        {
            Stop();
        }

        public string Start()
        {
            logger.InitLogger();
            lock(lck)
            {
                ctrl = new EgaController(logger.conf["baseaddress"], OnUpdate);
            }
            return logger.dllPath;
        }

        public void Stop()
        {
            lock (lck)
            {
                ctrl?.Dispose();
                ctrl = null;
            }
        }

        private void OnUpdate(string _filePath)
        {
            lock (lck)
            {
                filePath = _filePath;
            }
        }

        public string Check()
        {
            lock (lck)
            {
                // Returns each path at most once; later calls give null until a new update
                // arrives.
                string result = filePath;
                filePath = null;
                return result;
            }
        }
    }
}
