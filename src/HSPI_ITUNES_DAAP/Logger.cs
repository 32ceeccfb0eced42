namespace HSPI_ITUNES_DAAP
{
    /// <summary>
    /// Writes the plug-in's messages to HomeSeer's log. Once Shutdown has cleared HS, messages
    /// are dropped.
    /// </summary>
    internal static class Logger
    {
        private static string s_logType = ITunesApp.PLUGIN_IN_NAME_SHORT;

        /// <summary>
        /// Names the log entries after the plug-in and its instance.
        /// </summary>
        public static void Init()
        {
            string instance = ITunesApp.GetInstance().Instance;
            s_logType = ITunesApp.PLUGIN_IN_NAME_SHORT + (instance != "" ? ":" + instance : "");
        }

        public static void LogInfo(string message)
        {
            Write("Info", message);
        }

        public static void LogInfo(string format, params object[] args)
        {
            Write("Info", string.Format(format, args));
        }

        public static void LogWarning(string message)
        {
            Write("Warning", message);
        }

        public static void LogError(string message)
        {
            Write("Error", message);
        }

        public static void LogDebug(string message)
        {
            Write("Debug", message);
        }

        private static void Write(string level, string message)
        {
            var hs = ITunesApp.GetInstance().HS;
            if (hs != null)
            {
                hs.WriteLog(s_logType, level + ": " + message);
            }
        }
    }
}
