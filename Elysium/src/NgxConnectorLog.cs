/*
 * Builds the path of an initialization log file under the user's roaming application data folder
 * and creates its parent folders before returning the path.
 */
using System;
using System.IO;
using log4net;

namespace Elysium
{
    public class NgxConnectorLog
    {
        public static string GetInitializeLogPath()
        {
            var initializeLogPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Elysium",
                "NgxConnectorCom",
                "initialize.log"
            );
            // Creating the folder here lets callers open the log file at once; CreateDirectory
            // does nothing when the folder already exists.
            Directory.CreateDirectory(Path.GetDirectoryName(initializeLogPath));
            return initializeLogPath;
        }
    }
}
