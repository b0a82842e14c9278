/*
 * Exception wrapping a CommandError; its message is that error's ErrorMessage, so a null
 * CommandError throws during construction.
 */
using System;

namespace RaldaNo.EvtaRia.Core
{
    public class CommandErrorException : Exception
    {
        public CommandError CommandError { get; }

        public CommandErrorException(CommandError commandError, Exception innerException = null)
            : base(commandError.ErrorMessage, innerException)
            => CommandError = commandError;
    }
}
