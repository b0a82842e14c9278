// Stand-in for RaldaNo.Logger, which can't be had: only the members that RaldaNo.EvtaRia.Core
// calls, handed on to log4net.
using System;
using log4net;

namespace RaldaNo.Logger
{
    public interface ILogWrapper
    {
        bool IsErrorEnabled { get; }

        void Debug(object message);

        void Error(object message);

        /// <summary>
        /// When the last argument is an Exception, it is attached to the entry rather than formatted.
        /// </summary>
        void ErrorFormat(string format, params object[] args);

        void WarnFormat(string format, params object[] args);
    }

    public static class LogWrapperManager
    {
        public static ILogWrapper GetLogWrapper(Type type) => new Log4NetWrapper(LogManager.GetLogger(type));
    }

    internal class Log4NetWrapper : ILogWrapper
    {
        private readonly ILog m_Log;

        public Log4NetWrapper(ILog log) => m_Log = log;

        public bool IsErrorEnabled => m_Log.IsErrorEnabled;

        public void Debug(object message) => m_Log.Debug(message);

        public void Error(object message) => m_Log.Error(message);

        public void ErrorFormat(string format, params object[] args)
        {
            if (args?.Length > 0 && args[args.Length - 1] is Exception ex)
                m_Log.Error(string.Format(format, args), ex);
            else
                m_Log.ErrorFormat(format, args);
        }

        public void WarnFormat(string format, params object[] args) => m_Log.WarnFormat(format, args);
    }
}
