/*
 * Static wrappers that send Debug and Error messages to one log4net logger named after LogService.
 */
using log4net;

namespace ALROREN.Common
{
    public class LogService
    {
        static ILog _log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public static void Debug(object log)
        {
            _log.Debug(log);
        }

        public static void Error(object log)
        {
            _log.Error(log);
        }
    }
}
