/*
 * Exposes one shared log4net logger named "LOGGER". InitLogger loads the XML configuration so its
 * appenders apply to messages written afterwards.
 */
using log4net;

namespace dllController
{
    public static class logger
    {
        static ILog log = log4net.LogManager.GetLogger(@"LOGGER");
        public static ILog Log
        {
            get
            {
                return log;
            }
        } //Log

        public static void InitLogger()
        {
            log4net.Config.XmlConfigurator.Configure();
        }
    }//logger
}
