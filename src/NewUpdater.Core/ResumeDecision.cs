namespace Caldenia.NewUpdater.Core
{
    /// <summary>
    /// What the updater must do with its .part file after an HTTP response. When in doubt
    /// restart: a corrupt client is worse than a slower download.
    /// </summary>
    public static class ResumeDecision
    {
        const int HTTP_RANGE_NOT_SATISFIABLE = 416;        // range starts beyond the end of the file
        const int HTTP_PARTIAL_CONTENT = 206;              // the server honoured the range request

        public static ResumeAction For(int statusCode, long existingBytes)
        {
            // 416 with bytes already on disk means the .part file already holds the whole file.
            if (statusCode == HTTP_RANGE_NOT_SATISFIABLE && existingBytes > 0)
            {
                return ResumeAction.AlreadyComplete;
            }
            // A 200 or any other status restarts. So does a 206 when nothing is on disk yet.
            if (statusCode != HTTP_PARTIAL_CONTENT || existingBytes <= 0)
            {
                return ResumeAction.Restart;
            }
            return ResumeAction.Append;
        }
    }
}
