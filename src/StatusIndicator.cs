/*
 * Models one status indicator, a status keyword paired with a value keyword, as XML attributes and
 * text, and looks up its display texts in the translation table. An indicator built from a
 * StatusValue takes its keywords and description from it; a deserialized one relies on the stored
 * attributes alone. Content and UserContent convert between the serialized form (a notes
 * placeholder or a bare file name) and the user-facing form (the notes themselves or a full path).
 * That conversion depends on SetConversationEntry having been called.
 */
using DentalConfig;
using DentalConfig.Utils;
using System;
using System.Xml.Serialization;
using System.Linq;
using log4net;
using RenriNex.Model;

namespace RenriNex
{
    public class StatusIndicator
    {
        /// <summary>
        /// Written as the XML text in place of the notes when they are not stored inline.
        /// SetConversationEntry treats any other non-null text as inline notes.
        /// </summary>
        public const String NotesPlaceholder = ":ShowNotes:";
        private String _valueDefaultDescription;
        private String _content;
        private StatusValue _statusValue;

        [XmlAttribute]
        public string StatusKeyword { get; set; }
        [XmlAttribute]
        public string ValueKeyword { get; set; }

        [XmlAttribute ("ValueDescription")]
        public string ValueDefaultDescription
        {
            set { _valueDefaultDescription = value; }
            // A description held by the linked StatusValue wins over the stored attribute. An
            // indicator without a StatusValue, such as a deserialized one, returns the raw field.
            get 
            {
                if (_statusValue != null && _statusValue.HasDescription)
                    return _statusValue.DescriptionStandalone;

                return _valueDefaultDescription; }
        }

        [XmlIgnore]
        public bool ValueDefaultDescriptionSpecified
        {
            // XmlSerializer's Specified convention: the ValueDescription attribute is written only
            // when this returns true.
            get { return !String.IsNullOrEmpty (ValueDefaultDescription);}
        }


        /// <summary>Description of the entire status indicator pattern (status = value).</summary>
        /// <remarks>Do not confuse with <see cref="DescriptionStandalone"/>, which only renders the value name.</remarks>
        [XmlIgnore]
        public string Description
        {
            get { return GetDescription(useStandaloneTranslation: false); }
        }
        
        /// <summary>Value description when shown as standalone element</summary>
        public string DescriptionStandalone
        {
            get { return GetDescription(useStandaloneTranslation: true); }
        }

        private string GetDescription(bool useStandaloneTranslation = false)
        {
            return GetDescription(StatusKeyword, ValueKeyword, _valueDefaultDescription, useStandaloneTranslation);
        }

        /// <summary>
        /// Lookup order, for status "A" and value "B": if standalone is requested, key
        /// "Dentalshare.StatusIndicator.A.B" is tried first. Next comes "Dentalshare.Status.A.B",
        /// then the default description, then "???". A null or empty value keyword is returned
        /// unchanged. sOut starts as the value keyword because TryTranslate takes it by ref.
        /// </summary>
        internal static string GetDescription(string statusKeyword, string valueKeyword,string valueDefaultDescription, bool useStandaloneTranslation = false)
        {
            if (String.IsNullOrEmpty(valueKeyword))
                return valueKeyword;

            var sOut = valueKeyword;

            if (useStandaloneTranslation && ConfigBase.Translation.TryTranslate($"Dentalshare.StatusIndicator.{statusKeyword}.{valueKeyword}", ref sOut))
                return sOut;

            if (ConfigBase.Translation.TryTranslate($"Dentalshare.Status.{statusKeyword}.{valueKeyword}", ref sOut))
                return sOut;
            else if (!String.IsNullOrEmpty(valueDefaultDescription))
                return valueDefaultDescription;
            else
                return "???";
        }

        [XmlAttribute]
        public string ColorKeyword { get; set; }


        /// <summary>Description of the pat proj status in the DB - not the value description!</summary>
        [XmlIgnore]
        public String StatusDescription { get; private set; }

        [XmlAttribute]
        public StatusClickInfoOption OpenOnStatusClick { get; set; }

        public bool OpenOnStatusClickSpecified
        {
            // Leaves OpenOnStatusClick out of the XML when it is None.
            get { return OpenOnStatusClick != StatusClickInfoOption.None;  }
        }
        
        [XmlIgnore]
        public bool StatusClickInfoOptionMandatory
        {
            // False when no StatusValue is linked, as after deserialization.
            get { return _statusValue != null ? _statusValue.StatusClickInfoOptionMandatory : false; }
        }
        

        [XmlText]
        public String Content
        {
            set { _content = value; }
            // Serialized form. Notes not stored inline become the placeholder, and a file path
            // keeps only its name, so "C:\x\scan.stl" is written as "scan.stl".
            get 
            {
                if (!StoreNotesInline && OpenOnStatusClick == StatusClickInfoOption.ShowNotes)
                    return NotesPlaceholder;
                else if (OpenOnStatusClick == StatusClickInfoOption.File && !String.IsNullOrEmpty (_content))
                    return System.IO.Path.GetFileName(_content);

                return _content;
            }
        }

        /// <summary>This property gets used when going back from Webinterface and setting attachments etc.</summary>
        [XmlIgnore]
        public String UserContent
        {
            set { _content = value; }
            // Reverses Content's mapping. The placeholder yields the entry's notes, and a file
            // name is resolved to a full path through the ConversationEntry. Without an entry, the
            // raw content comes back.
            get
            {
                if (!StoreNotesInline && OpenOnStatusClick == StatusClickInfoOption.ShowNotes && ConversationEntry != null)
                    return ConversationEntry.Notes;
                else if (OpenOnStatusClick == StatusClickInfoOption.File && ConversationEntry != null)
                { 
                    return ConversationEntry.GetFullFileName(_content);
                }
                return _content;
            }
        }

        [XmlIgnore]
        public bool StoreNotesInline { get; set; }

        [XmlIgnore]
        public string ProjectDir
        {
            // Null when there is no entry or the entry has no conversation.
            get
            {
                var ce = ConversationEntry;
                if (ce != null && ce.Conversation != null)
                {
                    return ce.Conversation.Dir;
                }
                return null;
            }
        }

        /// <summary>
        /// Content that is present but not the placeholder for a ShowNotes indicator came in as
        /// inline notes, so StoreNotesInline is switched on. Nothing here ever switches it back
        /// off.
        /// </summary>
        internal void SetConversationEntry (ConversationEntry ce)
        {
            ConversationEntry = ce;

            if (OpenOnStatusClick == StatusClickInfoOption.ShowNotes && _content != null && _content != NotesPlaceholder)
            {
                StoreNotesInline = true;
            }
        }
        [XmlIgnore]
        public ConversationEntry ConversationEntry { get; private set; }

        public string GetAttachmentFullFileName()
        {
            if (OpenOnStatusClick != StatusClickInfoOption.File)
            {
                return null;
            }
            // Content gives only the file name here, so the entry must already be set to build the
            // path.
            return ConversationEntry.GetFullFileName(this.Content);
        }

        public string GetIdAsString()
        {
            // Builds status, separator, value, and then the description if there is one. Going
            // through the ValueDefaultDescription property means a StatusValue's description is
            // preferred.
            var s = $"{StatusKeyword}{DentalShareHelper.StatusInfoSeparator}{ValueKeyword}";

            var valueDefaultDescription = ValueDefaultDescription;
            if (!String.IsNullOrEmpty(valueDefaultDescription))
                s = $"{s}{DentalShareHelper.StatusInfoSeparator}{valueDefaultDescription}";
            
            return s;
        }

        private StatusIndicator()
        { }

        public StatusIndicator (StatusValue sv, String userContent, String colorKeyword, StatusClickInfoOption openOnStatusClick)
            : this ()
        {
            // The StatusValue is kept so that ValueDefaultDescription and
            // StatusClickInfoOptionMandatory follow it. StatusDescription stays null when it has
            // no Status.
            if (sv == null)
                throw new ArgumentNullException ("sv");

            StatusKeyword = sv.StatusKeyword;
            ValueKeyword = sv.ValueKeyword;
            _statusValue = sv;
            StatusDescription = sv.Status == null ? null : sv.Status.Description;
            ColorKeyword = colorKeyword;
            OpenOnStatusClick = openOnStatusClick;
            // The setter stores the text as given, whatever it is; the conversion happens later,
            // in the Content and UserContent getters.
            UserContent = userContent;
        }
    }
}
