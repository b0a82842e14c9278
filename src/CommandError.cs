/*
 * Holds the details of the first error recorded for a command: query text, message, exception and
 * database codes. IsNotEmpty stays false until SetError runs, and nothing here resets it.
 */
using System;

namespace RaldaNo.EvtaRia.Core
{
    public class CommandError
    {
        #region Public properties

        public string CommandQuery { get; private set; }

        public string ErrorMessage { get; private set; }

        public Exception Exception { get; private set; }

        public int ExceptionType { get; private set; }

        /// <summary>
        /// Database special code of exception.
        /// </summary>
        public string ExceptionCode { get; private set; }

        /// <summary>
        /// True if error was ocured, False otherwise.
        /// </summary>
        public bool IsNotEmpty { get; private set; }

        #endregion

        public void SetError(string cmdQuery, string errMsg, Exception ex, int exType, string exCode)
        {
            // Once an error is set, later calls are ignored, so the first failure is kept rather
            // than overwritten.
            if (IsNotEmpty) return;

            IsNotEmpty = true;
            CommandQuery = cmdQuery;
            ErrorMessage = errMsg;
            Exception = ex;
            ExceptionType = exType;
            ExceptionCode = exCode;
        }
    }
}
