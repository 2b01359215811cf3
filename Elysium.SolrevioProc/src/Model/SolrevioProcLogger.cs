using Elysium.SolrevioLite;
using log4net;
using log4net.Repository.Hierarchy;

namespace Elysium.SolrevioProc.Model
{
    /// <summary>
    /// log4net set-up of the SolrevioProc process, as the scheduler's main window does it: the
    /// connector's appender (cad_plugin.log in the log folder) at the preference's log level.
    /// </summary>
    internal static class SolrevioProcLogger
    {
        public static void Initialize()
        {
            var connector = new NgxConnector();
            var hierarchy = (Hierarchy)LogManager.GetRepository();
            hierarchy.Root.Level = connector.GetLogLevel();
            log4net.Config.BasicConfigurator.Configure(hierarchy, connector.GetLogAppender());
        }
    }
}
