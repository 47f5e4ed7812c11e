/*
 * Registers the application's services and view models with StructureMap and builds a Serilog file
 * logger, which is registered as the one ILogger instance. The singletons are shared by everything
 * resolved from the same container. The three page view models use StructureMap's default
 * lifecycle, so separate resolutions do not share them.
 */
using Jalnovel.Apps.ToolTagManager.Service;
using Jalnovel.Apps.ToolTagManager.ViewModels;
using Jalnovel.RFID.Driver;

using Serilog;

using StructureMap;
using System;
using System.Configuration;

namespace Jalnovel.Apps.ToolTagManager.DependencyInjection
{
    public class DefaultRegistry : Registry
    {
        public DefaultRegistry()
        {
            // ApiManager is a singleton so that every view model sees the same CustomerID,
            // reseller, customer and tool lists.
            For<IApiManager>().Use<ApiManager>().Singleton();
            For<IMainViewModel>().Use<MainViewModel>().Singleton();
            For<IPageManager>().Use<PageManager>().Singleton();
            For<ITagReaderContext>().Use<TagReaderContext>().Singleton();
            // No lifecycle is given here, so these view models are not shared across separate
            // resolutions the way the singletons above are.
            For<IUpdateTagViewModel>().Use<UpdateTagViewModel>();
            For<IWelcomeViewModel>().Use<WelcomeViewModel>();
            For<IWriteTagsViewModel>().Use<WriteTagsViewModel>();

            // LogDir is joined to the file name by plain string concatenation, so a configured
            // value must end with a path separator.
            var logDir = ConfigurationManager.AppSettings["LogDir"] ??
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\Jalnovel\";

            var logFileName = ConfigurationManager.AppSettings["LogFileName"] ?? "ToolTagManager.log";

            // Verbose keeps events of every level. Each file rolls over daily or at 5 MiB (5 ×
            // 1024 × 1024 bytes), and 31 files are kept.
            var logger = new LoggerConfiguration()
                                .WriteTo.File(
                                    logDir + logFileName,
                                    restrictedToMinimumLevel: Serilog.Events.LogEventLevel.Verbose,
                                    outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                                    fileSizeLimitBytes: 5242880L,
                                    rollingInterval: RollingInterval.Day,
                                    rollOnFileSizeLimit: true,
                                    retainedFileCountLimit: 31)
                                .CreateLogger();

            For<ILogger>().Use(logger).Singleton();
        }
    }
}
