using System.Collections.Specialized;
using System.Text;

namespace Caldenia.NewUpdater.Core
{
    /// <summary>
    /// Builds a short reference from the HTTP status and the Cloudflare Ray header.
    /// </summary>
    public static class UpdateFailureReference
    {
        private const string CLOUDFLARE_RAY_HEADER = "CF-Ray";
        private const string LABEL = "Hata kodu: HTTP ";
        private const string RAY_LABEL = "Cloudflare Ray: ";
        private const string SEPARATOR = "  -  ";

        /// <summary>statusCode is the HTTP status, or null when none is known.</summary>
        public static string Describe(int? statusCode, NameValueCollection headers)
        {
            var reference = new StringBuilder();
            // An unknown status leaves out the status part entirely.
            if (statusCode.HasValue)
            {
                reference.Append(LABEL).Append(statusCode.Value);
            }

            // With null headers or no ray, only the status part remains. With neither part, the
            // result is an empty string.
            string ray = headers == null ? null : headers[CLOUDFLARE_RAY_HEADER];
            if (!string.IsNullOrEmpty(ray))
            {
                // The separator appears only when both parts are present, e.g. "Hata kodu: HTTP
                // 503  -  Cloudflare Ray: " followed by the ray.
                if (reference.Length > 0)
                {
                    reference.Append(SEPARATOR);
                }
                reference.Append(RAY_LABEL).Append(ray);
            }
            return reference.ToString();
        }
    }
}
