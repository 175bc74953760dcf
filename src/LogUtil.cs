/*
 * Shares one log4net logger, created and configured once on first use of the class.
 */
using log4net;
using log4net.Config;


namespace EvaluateLib
{
    class LogUtil
    {

        private static readonly ILog log;

        static LogUtil()
        {
            log = log4net.LogManager.GetLogger("EvaluateLib");
            // Without arguments, reads log4net settings from the application's config file.
            XmlConfigurator.Configure();
        }

        public static ILog Log {
            get { return log; }
        }

    }
}
