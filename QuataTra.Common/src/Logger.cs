using log4net;
using log4net.Config;

namespace QuataTra.Common
{
    public static class Logger
    {
        private static ILog current;

        /// <summary>
        /// The program's log, configured from the log4net section of its App.config.
        /// </summary>
        public static ILog Current
        {
            get
            {
                if (current == null)
                    Init();

                return current;
            }
        }

        public static void Init()
        {
            XmlConfigurator.Configure();
            current = LogManager.GetLogger("Pelrevio");
        }
    }
}
