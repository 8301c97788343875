using System;

namespace Caldenia.NewUpdater.Core
{
    /// <summary>
    /// Raised when functional (not cosmetic) network access is unrecoverable.
    /// The caller must NOT finalize the installed version.
    /// </summary>
    public sealed class UpdateFailedException : Exception
    {
        /// <summary>
        /// The network error is kept as the inner exception so its cause can still be logged.
        /// </summary>
        public UpdateFailedException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }
}
