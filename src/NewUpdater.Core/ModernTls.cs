using System.Net;

namespace Caldenia.NewUpdater.Core
{
    /// <summary>
    /// .NET 4.0 offers older TLS releases unless a newer release is explicitly enabled. Do this
    /// before any WebRequest so update downloads keep the modern HTTPS path available.
    /// </summary>
    public static class ModernTls
    {
        public static void Enable()
        {
            try
            {
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            }
            catch (System.NotSupportedException)
            {
            }
        }
    }
}
