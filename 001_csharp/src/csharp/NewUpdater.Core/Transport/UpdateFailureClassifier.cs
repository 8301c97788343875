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
}
