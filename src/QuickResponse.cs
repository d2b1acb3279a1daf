/*
 * Pairs a conversation with a status value and builds the value's display text from configured
 * translations, keyed by its status and value keywords.
 */
using System;
using DentalConfig;
using RenriNex.Model;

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
        /// Falls back in steps: empty text without a status value, the raw value keyword when no
        /// translation exists, otherwise the translated text.
        /// </summary>
        public string Description 
        { 
            get 
            {
                var sv = StatusValue;
                if(sv == null)
                {
                    return string.Empty;
                }

                var translation = Translate(sv.StatusKeyword, sv.ValueKeyword);
                if(!translation.Success)
                {
                    return sv.ValueKeyword;
                }

                return translation.Result;
            }
        }

        internal static OpResult<string> Translate(string statusKeyword, string valueKeyword)
        {
            // A null keyword throws before any translation lookup is made.
            if(statusKeyword == null || valueKeyword == null)
            {
                throw new ArgumentNullException();
            }

            string translation = null;
            if(ConfigBase.Translation.TryTranslate(BuildKeywordForTranslation(statusKeyword, valueKeyword), ref translation))
            {
                return OpResult.FromSuccess(translation);
            }

            // The error result carries an empty message; Description only checks Success.
            return OpResult.FromError<string>("");
        }

        /// <summary>
        /// For status "A" and value "B" the lookup key is "QuickResponse.Status.A.B".
        /// </summary>
        internal static string BuildKeywordForTranslation(string statusKeyword, string valueKeyword) => string.Format("QuickResponse.Status.{0}.{1}", statusKeyword, valueKeyword);

        public QuickResponse(Conversation conversation, StatusValue statusValue)
        {
            Conversation = conversation;
            StatusValue = statusValue;
        }
    }
}
