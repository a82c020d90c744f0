/*
 * Configures log4net in code at startup, with no config file. Messages go to a size-rolling file
 * under the roaming application data folder and to an in-memory appender. Setup must run before
 * logging for these appenders to receive anything.
 */
using System;
using log4net;
using log4net.Appender;
using log4net.Core;
using log4net.Layout;
using log4net.Repository.Hierarchy;

namespace DeviceTesterTool.Helpers
{
  public class Logger
  {
    public static void Setup()
    {
      Hierarchy hierarchy = (Hierarchy) LogManager.GetRepository();

      PatternLayout patternLayout = new PatternLayout();
      patternLayout.ConversionPattern = "%date [%thread] %-5level %logger - %message%newline";
      patternLayout.ActivateOptions();

      RollingFileAppender roller = new RollingFileAppender();
      // The file is overwritten each time the application starts rather than extended.
      roller.AppendToFile = false;
      roller.File = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\DeviceTesterLog\\dtlog.txt";
      roller.Layout = patternLayout;
      // Rolls over at 1GB, keeping at most five older files.
      roller.MaxSizeRollBackups = 5;
      roller.MaximumFileSize = "1GB";
      roller.RollingStyle = RollingFileAppender.RollingMode.Size;
      roller.StaticLogFileName = true;
      roller.ActivateOptions();
      hierarchy.Root.AddAppender(roller);

      MemoryAppender memory = new MemoryAppender();
      memory.ActivateOptions();
      hierarchy.Root.AddAppender(memory);

      // Info and above are recorded; Debug messages are dropped.
      hierarchy.Root.Level = Level.Info;
      hierarchy.Configured = true;
    }

  }
}
