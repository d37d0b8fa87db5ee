/*
 * Checks DLLController and egaissrv through reflection on their private members. A started
 * controller loads egaisdll.dll into a domain named DLL and unloads that domain on Stop. A timer
 * tick in a folder without egaisdll.dll leaves the service's dll field null and does not throw.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using dllController;
using Xunit;

namespace egais.tests
{
    public class ServiceTests
    {
        /// <summary>
        /// Reads a private instance field by name; a misspelt name makes GetField return null,
        /// which then fails with NullReferenceException.
        /// </summary>
        static object Field(object o, string name)
        {
            return o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
        }

        [Fact]
        public void DllControllerStartsEgaisdllInItsOwnDomainAndStopUnloadsIt()
        {
            using (DLLController dll = new DLLController())
            {
                dll.Start();
                Assert.Equal(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "egaisdll.dll"), Field(dll, "dllPath"));
                AppDomain domain = (AppDomain)Field(dll, "domain");
                Assert.Equal("DLL", domain.FriendlyName);
                dll.Stop();
                // Any call on an unloaded domain throws AppDomainUnloadedException, which shows
                // that Stop unloaded it.
                Assert.Throws<AppDomainUnloadedException>(() => domain.FriendlyName);
            }
        }

        // сервис в своем домене, в папке без egaisdll.dll: сбой старта DLL по таймеру не роняет процесс
        [Fact]
        public void FailedDllStartOnServiceTimerIsNotThrown()
        {
            string dir = UpdateTests.TempDir("egais-srv-");
            // Copies the test output except egaisdll.dll, so the service domain cannot find the
            // DLL.
            foreach (string f in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory).Where(f => Path.GetFileName(f) != "egaisdll.dll"))
            {
                File.Copy(f, Path.Combine(dir, Path.GetFileName(f)));
            }
            AppDomain domain = AppDomain.CreateDomain("srv", null, new AppDomainSetup { ApplicationBase = dir });
            try
            {
                // DoCallBack runs the static method inside the new domain, which has its own
                // statics and its own base folder.
                domain.DoCallBack(ServiceTimerTick);
            }
            finally
            {
                AppDomain.Unload(domain);
            }
        }

        static void ServiceTimerTick()
        {
            // Calls the private static OnTimerTick with a null argument, then reads the private
            // static dll field in the same domain.
            typeof(egaissrv).GetMethod("OnTimerTick", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { null });
            Assert.Null(typeof(egaissrv).GetField("dll", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null));
        }
    }
}
