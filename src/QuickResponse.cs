using DentalConfig;
using RenriNex.Model;
using System;

namespace RenriNex
{
    /// <summary>
    /// Wrapper for a StatusValue which is to set in conversation,
    /// contains the description and translations
    /// </summary>
    public class QuickResponse
    {
        public Conversation Conversation { get; private set; }
        public StatusValue StatusValue { get; private set; }

        /// <summary>
        /// Empty without a status value; falls back to the raw value keyword when no translation
        /// exists.
        /// </summary>
        public string Description
        {
            get
            {
                var sv = StatusValue;
                if (sv == null)
                    return string.Empty;
                var translated = Translate(sv.StatusKeyword, sv.ValueKeyword);
                if (!translated.Success)
                    return sv.ValueKeyword;
                return translated.Result;
            }
        }

        internal static OpResult<string> Translate(string statusKeyword, string valueKeyword)
        {
            // Both keywords are required so no key with an empty part is looked up.
            if (statusKeyword == null || valueKeyword == null)
                throw new ArgumentNullException();
            var result = default(string);
            if (ConfigBase.Translation.TryTranslate(BuildKeywordForTranslation(statusKeyword, valueKeyword), out result))
                return OpResult.FromSuccess(result);
            return OpResult.FromError<string>("");
        }
        internal static string BuildKeywordForTranslation(string statusKeyword, string valueKeyword)
        {
            // Example: status "Open" and value "Accepted" give
            // "QuickResponse.Status.Open.Accepted".
            return string.Format("QuickResponse.Status.{0}.{1}", statusKeyword, valueKeyword);
        }

        public QuickResponse(Conversation conversation, StatusValue statusValue)
        {
            this.Conversation = conversation;
            this.StatusValue = statusValue;
        }
    }
}
