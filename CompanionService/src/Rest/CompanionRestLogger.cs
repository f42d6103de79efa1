/*
 * Adapts Grapevine's logger interface onto the VeldaNix.LibCs Logger, so the REST server's
 * messages reach the service log. Events arrive either through Log, which switches on the event
 * level, or through the per-level methods, and both routes use the same level mapping. Messages
 * that carry an exception are first flattened to text by ExceptionToString.
 */
using System;
using Grapevine.Interfaces.Shared;
using VeldaNix.LibCs;

namespace CompanionService.Rest
{
    internal class CompanionRestLogger : IGrapevineLogger
    {
        VeldaNix.LibCs.Logger logger;
        
        public CompanionRestLogger()
        {
            // Each adapter instance gets its own LibCs Logger, created with the adapter itself as
            // its argument.
            logger = new VeldaNix.LibCs.Logger(this);
        }

        /// <summary>
        /// Reporting Trace, Grapevine's lowest level, makes this adapter accept events of every
        /// level.
        /// </summary>
        LogLevel IGrapevineLogger.Level => LogLevel.Trace;

        /// <summary>
        /// Grapevine Debug goes to logger.trace and Grapevine Trace goes to logger.debug, the same
        /// crossing the named Trace and Debug methods use. Levels outside the six listed are
        /// dropped.
        /// </summary>
        public void Log(LogEvent evt)
        {
            switch (evt.Level)
            {
                case LogLevel.Fatal:
                    logger.fatal(evt.Message);
                    break;

                case LogLevel.Error:
                    logger.error(evt.Message);
                    break;

                case LogLevel.Warn:
                    logger.warning(evt.Message);
                    break;

                case LogLevel.Info:
                    logger.info(evt.Message);
                    break;

                case LogLevel.Debug:
                    logger.trace(evt.Message);
                    break;

                case LogLevel.Trace:
                    logger.debug(evt.Message);
                    break;
            }
        }

        /// <summary>
        /// obj must be non-null, since ToString is called on it; the same holds for every object
        /// overload below.
        /// </summary>
        public void Trace(object obj)
        {
            logger.debug(obj.ToString());
        }

        public void Trace(string message)
        {
            logger.debug(message);
        }

        public void Trace(string message, Exception ex)
        {
            logger.debug((CompanionRestLogger.ExceptionToString(message, ex)));
        }

        public void Debug(object obj)
        {
            logger.trace(obj.ToString());
        }

        public void Debug(string message)
        {
            logger.trace(message);
        }

        public void Debug(string message, Exception ex)
        {
            logger.trace((CompanionRestLogger.ExceptionToString(message, ex)));
        }

        public void Info(object obj)
        {
            logger.info(obj.ToString());
        }

        public void Info(string message)
        {
            logger.info(message);
        }

        public void Info(string message, Exception ex)
        {
            logger.info((CompanionRestLogger.ExceptionToString(message, ex)));
        }

        public void Warn(object obj)
        {
            logger.warning(obj.ToString());
        }

        public void Warn(string message)
        {
            logger.warning(message);
        }

        public void Warn(string message, Exception ex)
        {
            logger.warning((CompanionRestLogger.ExceptionToString(message, ex)));
        }

        public void Error(object obj)
        {
            logger.error(obj.ToString());
        }

        public void Error(string message)
        {
            logger.error(message);
        }

        public void Error(string message, Exception ex)
        {
            logger.error((CompanionRestLogger.ExceptionToString(message, ex)));
        }

        public void Fatal(object obj)
        {
            logger.fatal(obj.ToString());
        }

        public void Fatal(string message)
        {
            logger.fatal(message);
        }

        public void Fatal(string message, Exception ex)
        {
            logger.fatal((CompanionRestLogger.ExceptionToString(message, ex)));
        }
        
        /// <summary>
        /// Joins the message, a colon, the exception message, CRLF and the stack trace, e.g. "Send
        /// failed:Timeout\r\n   at ...". ex must be non-null.
        /// </summary>
        static string ExceptionToString(string message, Exception ex)
        {
            return message + ":" + ex.Message + "\r\n" + ex.StackTrace;
        }
    }
}
