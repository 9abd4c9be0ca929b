// Stand-in for the platform's resource manager: texts come back in the language they are written in.
namespace Kingdee.BOS.Resource
{
    public static class ResManager
    {
        public static string LoadKDString(string text, string resourceId, SubSystemType subSystem, params object[] args)
        {
            return text;
        }
    }
}

namespace Kingdee.BOS.Log
{
    /// <summary>The platform's trace log, written to the console's error stream.</summary>
    public static class LoggerWithContext
    {
        public static void Info(Context ctx, string category, string message)
        {
            Logger.Info(category, message);
        }

        public static void Error(Context ctx, string category, string message, System.Exception e)
        {
            Logger.Info(category, message + ": " + e.Message);
        }
    }

    public static class Logger
    {
        public static void Info(string category, string message)
        {
            System.Console.Error.WriteLine("[" + category + "] " + message);
        }
    }
}
