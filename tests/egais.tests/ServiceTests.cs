using System;
using System.IO;
using System.Reflection;
using dllController;
using Xunit;

namespace egais.tests
{
    public class ServiceTests
    {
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
                Assert.Throws<AppDomainUnloadedException>(() => domain.FriendlyName);
            }
        }
    }
}
