using System;

namespace Caldenia.NewUpdater.Core
{
    /// <summary>Something other than the version file came back; Kind says what it looks like.</summary>
    public sealed class InvalidVersionFileException : Exception
    {
        public InvalidVersionFileException(UpdateFailureKind kind, string message) : base(message)
        {
            Kind = kind;
        }

        public UpdateFailureKind Kind { get; }
    }

    /// <summary>
    /// Names what came back instead of the version file from markers in its first part.
    /// The first list with a match wins.
    /// </summary>
    public static class InterceptedContentClassifier
    {
        private static readonly string[] TurkTelekomMarkers = { "Güvenli İnternet", "Guvenli Internet", "guvenlinet", "turktelekom" };
        private static readonly string[] SecurityCheckMarkers = { "challenge-platform", "cf-chl", "Just a moment..." };
        private static readonly string[] ContentFilterMarkers = { "engellen", "blocked", "web filter", "content filter", "filtrelen" };
        private static readonly string[] ProxyOrAntivirusMarkers = { "kaspersky", "bitdefender", "avast", "squid", "proxy" };
        private static readonly string[] HtmlMarkers = { "<html", "<!doctype html", "<head", "<body" };

        public static UpdateFailureKind Classify(VersionFileResponse response)
        {
            string content = response.ContentStart ?? string.Empty;
            if (HasAny(content, TurkTelekomMarkers))
            {
                return UpdateFailureKind.TurkTelekomFamilyFilter;
            }
            if (HasAny(content, SecurityCheckMarkers))
            {
                return UpdateFailureKind.SecurityCheck;
            }
            if (HasAny(content, ContentFilterMarkers))
            {
                return UpdateFailureKind.ContentFilter;
            }
            if (HasAny(content, ProxyOrAntivirusMarkers))
            {
                return UpdateFailureKind.ProxyOrAntivirus;
            }
            return HasAny(content, HtmlMarkers) ? UpdateFailureKind.IspInterception : UpdateFailureKind.UnexpectedContent;
        }

        private static bool HasAny(string content, string[] markers)
        {
            return Array.Exists(markers, marker => content.IndexOf(marker, StringComparison.OrdinalIgnoreCase) >= 0);
        }
    }
}
