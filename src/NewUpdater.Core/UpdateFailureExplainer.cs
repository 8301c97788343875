using System;
using System.Net;

namespace Caldenia.NewUpdater.Core
{
    public sealed class UpdateFailureExplanation
    {
        public UpdateFailureExplanation(UpdateFailureKind kind, string summary, string advice)
        {
            Kind = kind;
            Summary = summary;
            Advice = advice;
        }

        public UpdateFailureKind Kind { get; }
        public string Summary { get; }
        public string Advice { get; }
        public bool HasAdvice { get { return !string.IsNullOrEmpty(Advice); } }

        /// <summary>The summary, then the advice on the next line when there is one.</summary>
        public string ToUserText()
        {
            return HasAdvice ? Summary + Environment.NewLine + Advice : Summary;
        }
    }

    public static class UpdateFailureExplainer
    {
        public static UpdateFailureExplanation Explain(Exception error)
        {
            return UpdateFailureMessages.For(UpdateFailureClassifier.Classify(error));
        }

        /// <summary>The explanation, then on a line of its own the HTTP reference where there was an answer.</summary>
        public static string ExplainForUser(Exception error)
        {
            string text = Explain(error).ToUserText();
            HttpWebResponse response = UpdateFailureClassifier.ResponseOf(error);
            string reference = response == null ? string.Empty
                : UpdateFailureReference.Describe((int)response.StatusCode, response.Headers);
            return reference.Length == 0 ? text : text + Environment.NewLine + reference;
        }
    }
}
