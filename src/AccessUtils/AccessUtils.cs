/*
 * Holds the one log4net logger that all logging here goes through.
 */
using log4net;

namespace AccessUtils
{
    public class AccessUtils
    {
        public static readonly ILog Log = LogManager.GetLogger(typeof(AccessUtils));
    }
}
