using System;
using System.Collections.Generic;
using System.Net;

namespace Caldenia.NewUpdater.Core
{
    /// <summary>Every mirror was tried for every sweep the policy allows.</summary>
    public sealed class RetriesExhaustedException : Exception
    {
        public RetriesExhaustedException(int sweeps, Exception last)
            : base("Tum sunucular " + sweeps + " tur denendi.", last)
        {
        }
    }

    /// <summary>
    /// Each delay list holds the waits between sweeps: <c>[i]</c> is the wait before sweep <c>i+2</c>.
    /// </summary>
    public sealed class RetryPolicy
    {
        /// <param name="delaysMs">A wait after each failed sweep.</param>
        /// <param name="serverErrorDelaysMs">Replaces <paramref name="delaysMs"/> once a sweep hits a 5xx.</param>
        public RetryPolicy(int[] delaysMs, int[] serverErrorDelaysMs)
        {
            this.delaysMs = delaysMs;
            this.serverErrorDelaysMs = serverErrorDelaysMs;
        }

        private readonly int[] delaysMs;
        private readonly int[] serverErrorDelaysMs;

        /// <summary>
        /// The delay to wait after a completed sweep, or null when the policy is exhausted and
        /// the failure must be reported. Kept apart from <see cref="Run{T}"/> so every budget
        /// is checkable without a live network.
        /// </summary>
        public int? DelayAfter(int completedSweeps, Exception lastError)
        {
            if (completedSweeps < 1)
            {
                throw new ArgumentOutOfRangeException("completedSweeps", "Tamamlanan tur en az 1 olmali (sonsuz dongu).");
            }

            int[] schedule = IsServerError(lastError) ? serverErrorDelaysMs : delaysMs;
            if (completedSweeps > schedule.Length)
            {
                return null;
            }
            return schedule[completedSweeps - 1];
        }

        /// <summary>True when the error or any inner error carries an HTTP 5xx response.</summary>
        public static bool IsServerError(Exception error)
        {
            for (Exception current = error; current != null; current = current.InnerException)
            {
                var response = (current as WebException)?.Response as HttpWebResponse;
                if (response != null && (int)response.StatusCode >= 500)
                {
                    return true;
                }
            }
            return false;
        }

        public T Run<T>(IList<UpdateMirror> mirrors, Func<UpdateMirror, T> attempt, Action<int> sleep)
        {
            Exception last = null;
            Exception serverError = null;

            for (int sweeps = 1; ; sweeps++)
            {
                foreach (UpdateMirror mirror in mirrors)
                {
                    try
                    {
                        return attempt(mirror);
                    }
                    catch (Exception error) when (!(error is OutOfMemoryException))
                    {
                        last = error;
                        serverError = IsServerError(error) ? error : serverError;
                    }
                }

                int? delay = DelayAfter(sweeps, serverError ?? last);
                if (delay == null)
                {
                    throw new RetriesExhaustedException(sweeps, last);
                }
                sleep(delay.Value);
            }
        }

        /// <summary>Manifest fetch: a small file, with a longer wait when the server reports errors.</summary>
        public static readonly RetryPolicy ManifestCheck = new RetryPolicy(
            delaysMs: new[] { 2000, 5000 },
            serverErrorDelaysMs: new[] { 5000, 15000, 30000 });

        /// <summary>File transfer.</summary>
        public static readonly RetryPolicy FileDownload = new RetryPolicy(
            delaysMs: new[] { 1000, 2000 },
            serverErrorDelaysMs: new[] { 1000, 2000 });
    }
}
