using System;
using System.Globalization;

using log4net;

namespace ProSightPC.Shared
{
    /// <summary>
    /// Logger based on log4net
    /// </summary>
	public static class Logger
	{
		//controller logger
		private static readonly ILog Log;

		/// <summary>
		/// Reads the log4net configuration from the application config file once, before the first
		/// log call, and sets the "host" global property so layouts can use it.
		/// </summary>
		static Logger()
		{
			//configure the logger
			log4net.Config.XmlConfigurator.Configure();
			//configure logger
			Log = LogManager.GetLogger(typeof(Logger));
			//change host
			log4net.GlobalContext.Properties["host"] = Environment.MachineName;
		}

		/// <summary>
		/// log the exception
		/// </summary>
		/// <param name="exception"></param>
		public static void LogException(Exception exception)
		{
			if (Log.IsErrorEnabled)
			{
				// Passing the message through "{0}" keeps any braces it contains from being read
				// as format placeholders.
				Log.Error(string.Format(CultureInfo.InvariantCulture, "{0}", exception.Message), exception);
			}
		}

		/// <summary>
		/// log the error
		/// </summary>
		/// <param name="format"></param>
		/// <param name="parameters"></param>
		public static void LogError(string format, params object[] parameters)
		{
			if (Log.IsErrorEnabled)
			{
				// Unlike the single-argument overloads, format is parsed here with the current
				// culture, and a bad placeholder makes string.Format throw.
				Log.Error(string.Format(format, parameters));
			}
		}

		/// <summary>
		/// log error
		/// </summary>
		/// <param name="message"></param>
		public static void LogError(string message)
		{
			if (Log.IsErrorEnabled)
			{
				Log.Error(string.Format(CultureInfo.InvariantCulture, "{0}", message));
			}
		}

		/// <summary>
		/// log warning
		/// </summary>
		/// <param name="message"></param>
		public static void LogWarningMessage(string message)
		{
			if (Log.IsWarnEnabled)
			{
				Log.Warn(string.Format(CultureInfo.InvariantCulture, "{0}", message));
			}
		}

		/// <summary>
		/// log info message
		/// </summary>
		/// <param name="format"></param>
		/// <param name="parameters"></param>
		public static void LogInfoMessage(string format, params object[] parameters)
		{
			if (Log.IsInfoEnabled)
			{
				Log.Info(string.Format(format, parameters));
			}
		}

		/// <summary>
		/// log info message
		/// </summary>
		/// <param name="message"></param>
		public static void LogInfoMessage(string message)
		{
			if (Log.IsInfoEnabled)
			{
				Log.Info(string.Format(CultureInfo.InvariantCulture, "{0}", message));
			}
		}
	}
}
