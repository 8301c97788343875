using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Authentication;

namespace Caldenia.NewUpdater.Core
{
    public enum UpdateFailureKind
    {
        Unknown,
        DnsFailure,
        ContentFilter,
        IspInterception,
        ProxyOrAntivirus,
        ConnectionFailure,
        ServerRejected,
        SecureChannelFailure,
        UnexpectedContent,
        LocalFileAccess,
        TurkTelekomFamilyFilter,
        SecurityCheck,
        ServerUnavailable,
        RateLimited,
        ManifestNotFound
    }

    public enum UpdateOutcomeKind
    {
        UpToDate,
        Staged,
        Failed
    }

    /// <summary>Which kind of failure an error is, for the explanation shown to the player.</summary>
    public static class UpdateFailureClassifier
    {
        private const string ChallengeHeader = "cf-mitigated";

        public static UpdateFailureKind Classify(Exception error)
        {
            var invalidVersionFile = error as InvalidVersionFileException;
            if (invalidVersionFile != null)
            {
                return invalidVersionFile.Kind;
            }

            HttpWebResponse response = ResponseOf(error);
            if (response != null)
            {
                return ClassifyResponse(error, response);
            }

            if (Find<AuthenticationException>(error) != null)
            {
                return UpdateFailureKind.SecureChannelFailure;
            }

            var web = error as WebException;
            if (web != null)
            {
                return ClassifyStatus(web);
            }

            SocketException socket = Find<SocketException>(error);
            if (socket != null)
            {
                return IsNameResolution(socket) ? UpdateFailureKind.DnsFailure : UpdateFailureKind.ConnectionFailure;
            }

            if (error is DownloadStalledException)
            {
                return UpdateFailureKind.ConnectionFailure;
            }
            if (error is InvalidManifestException || error is InvalidDataException)
            {
                return UpdateFailureKind.UnexpectedContent;
            }
            if (error is IOException || error is UnauthorizedAccessException)
            {
                return UpdateFailureKind.LocalFileAccess;
            }
            return UpdateFailureKind.Unknown;
        }

        /// <summary>The HTTP answer the error or any inner error carries, or null.</summary>
        public static HttpWebResponse ResponseOf(Exception error)
        {
            for (Exception current = error; current != null; current = current.InnerException)
            {
                var response = (current as WebException)?.Response as HttpWebResponse;
                if (response != null)
                {
                    return response;
                }
            }
            return null;
        }

        private static UpdateFailureKind ClassifyResponse(Exception error, HttpWebResponse response)
        {
            int status = (int)response.StatusCode;
            if (string.Equals(response.Headers[ChallengeHeader], "challenge", StringComparison.OrdinalIgnoreCase))
            {
                return UpdateFailureKind.SecurityCheck;
            }
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                return UpdateFailureKind.ManifestNotFound;
            }
            if (status == 429)
            {
                return UpdateFailureKind.RateLimited;
            }
            if (RetryPolicy.IsServerError(error))
            {
                return UpdateFailureKind.ServerUnavailable;
            }
            return UpdateFailureKind.ServerRejected;
        }

        private static UpdateFailureKind ClassifyStatus(WebException error)
        {
            switch (error.Status)
            {
                case WebExceptionStatus.NameResolutionFailure:
                    return UpdateFailureKind.DnsFailure;
                case WebExceptionStatus.ProxyNameResolutionFailure:
                    return UpdateFailureKind.ProxyOrAntivirus;
                case WebExceptionStatus.SecureChannelFailure:
                case WebExceptionStatus.TrustFailure:
                    return UpdateFailureKind.SecureChannelFailure;
                case WebExceptionStatus.ConnectFailure:
                case WebExceptionStatus.Timeout:
                case WebExceptionStatus.ConnectionClosed:
                case WebExceptionStatus.ReceiveFailure:
                case WebExceptionStatus.SendFailure:
                case WebExceptionStatus.KeepAliveFailure:
                case WebExceptionStatus.PipelineFailure:
                case WebExceptionStatus.RequestCanceled:
                    return UpdateFailureKind.ConnectionFailure;
                default:
                    return Find<SocketException>(error) != null ? UpdateFailureKind.ConnectionFailure : UpdateFailureKind.Unknown;
            }
        }

        private static bool IsNameResolution(SocketException error)
        {
            return error.SocketErrorCode == SocketError.HostNotFound
                || error.SocketErrorCode == SocketError.NoData
                || error.SocketErrorCode == SocketError.TryAgain;
        }

        private static T Find<T>(Exception error) where T : Exception
        {
            for (Exception current = error; current != null; current = current.InnerException)
            {
                var found = current as T;
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }
    }
}
