using System.IO;
using System.Linq;
using System.ServiceProcess;
using DRCommon;

namespace ZaldeNia
{
    public static class Program
    {
        /// <summary>
        /// `console` runs in this console until Enter, otherwise as a service (mono-service);
        /// `agent` watches the folders of FolderSettings.xml instead of the server's.
        /// </summary>
        public static void Main(string[] args)
        {
            var context = new ApplicationContext();
            Directory.CreateDirectory(context.LogPath);
            LogHelper.InitLogger(context.ApplicationName);
            LogHelper.SetLevel(context.ApplicationName, "INFO");
            LogHelper.AddAppender(context.ApplicationName, LogHelper.CreateConsoleAppender("console"));
            LogHelper.AddAppender(context.ApplicationName, LogHelper.CreateFileAppender("file", Path.Combine(context.LogPath, context.LogFileName)));

            var service = new SyncAppService(context, args.Contains("agent"));
            if (args.Contains("console"))
            {
                service.StartConsoleAppMode(args);
            }
            else
            {
                ServiceBase.Run(service);
            }
        }
    }
}
