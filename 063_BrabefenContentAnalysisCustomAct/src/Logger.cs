/*
 * Wraps one log4net logger named ApplicationLogging behind a shared instance. The static
 * constructor sets the log file path, configures log4net and creates the instance before Instance
 * is first read. Instance builds a new object only after DisposeInstance has cleared it. Every
 * message passes through Utility.RemoveNewLine before it is logged.
 */
using log4net;
using log4net.Config;
using log4net.Util;
using System;


namespace Brabefen.ContentAnalysis.CustomActions
{

  public class Logger
  {
    private static Logger _instance = null;
    private static readonly object _lockObject = new object();
    private ILog log = null;

    public static Logger Instance
    {
      get
      {
        if (_instance == null)
        {
          lock (_lockObject)
          {
            if (_instance == null)
            {
              XmlConfigurator.Configure();
              _instance = new Logger();
              _instance.InitializeLogger();
            }
          }
        }
        return _instance;
      }
    }

    static Logger()
    {
      // Set before Configure, so a configuration that refers to the LogFileName property sees
      // Installer.log under the product folder.
      log4net.GlobalContext.Properties["LogFileName"] = Utility.JoinPath(Constants.BrabefenPath, "Installer.log");
      XmlConfigurator.Configure();
      if (_instance != null)
        return;
      lock (_lockObject)
      {
        if (_instance == null)
        {
          _instance = new Logger();
          _instance.InitializeLogger();
        }
      }
    }

    internal void Info(string message)
    {
      this.log.Info(Utility.RemoveNewLine(message));
    }

    internal void Error(string message, Exception ex)
    {
      // Example: "Error while reset progress bar" with the exception message "Access denied" is
      // logged as "Error while reset progress bar:Access denied".
      message = message + ":" + ex.Message;
      this.Error(message);
    }

    internal void Error(string message)
    {
      this.log.Error(Utility.RemoveNewLine(message));
    }

    public static void DisposeInstance()
    {
      if (_instance == null)
        return;
      // The next read of Instance configures log4net again and creates a new logger.
      _instance = null;
    }

    private void InitializeLogger()
    {
      this.log = LogManager.GetLogger("ApplicationLogging");
    }
  }
}
