/*
 * Deserializes the upload configuration, which lists services and named file-filter groups, and
 * resolves which filter groups apply to a requested service. Services point to groups by keyword
 * through their AttachFilesCaption entries. A caption's own Preselected flag, when present,
 * overrides the group's default. Missing services, groups or captions make the lookup return null
 * rather than throw.
 */
using DentalConfig;
using DentalConfig.FileFilters;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace RenriNex.Model
{
    public class ServiceUploadConfiguration
    {
        public List<Service> Services { get; set; }

        public List<FilterGroup> FilterGroups { get; set; }

        /// <summary>
        /// Convenience overload that wraps the bytes in a stream and disposes it once
        /// deserialization is done.
        /// </summary>
        public static ServiceUploadConfiguration Create(byte[] bytes)
        {
            using (var ms = new MemoryStream(bytes))
            {
                return Create(ms);
            }
        }

        public static ServiceUploadConfiguration Create(Stream stream)
        {
            var xmlSerializer = new XmlSerializer(typeof(ServiceUploadConfiguration));
            return ((ServiceUploadConfiguration)xmlSerializer.Deserialize(stream));
        }

        /// <summary>
        /// Finds the service by id, ignoring case, then returns one new FilterGroup per distinct
        /// caption whose keyword matches a configured group, again ignoring case. Captions without
        /// a matching group are skipped, so the result can be an empty list. A null actionRequest
        /// throws.
        /// </summary>
        public IEnumerable<FilterGroup> GetFiltersForService(string actionRequest)
        {
            if (actionRequest == null)
            {
                throw new ArgumentNullException("actionRequest");
            }
            if (this.Services == null)
            {
                return null; // keine Services konfiguriert...
            }
            if (this.FilterGroups == null)
            {
                return null; // keine FilterGruppen konfiguriert...
            }

            // Service suchen
            var service = this.Services.FirstOrDefault(a => string.Equals(actionRequest, a.Id, StringComparison.InvariantCultureIgnoreCase));
            if (service == null || service.AttachFilesCaptions == null)
            {
                return null; // der service wurde nicht gefunden, oder es werden keine Filtergruppen für diesen Service konfiguriert..
            }

            var result = new List<FilterGroup>();
            // Distinct relies on AttachFileCaption.Equals, which compares keywords
            // case-sensitively and keeps the first caption. 'Scan' and 'scan' therefore survive as
            // two captions and both match the same group.
            foreach (var afc in service.AttachFilesCaptions.Distinct())
            {
                var matchingFilterGroup = this.FilterGroups.FirstOrDefault(a => string.Equals(a.Keyword, afc.FilterKeyword, StringComparison.InvariantCultureIgnoreCase));
                if (matchingFilterGroup != null)
                {
                    // A new group is built so the per-service IsPreselected never alters the
                    // shared configured group.
                    result.Add(new FilterGroup()
                    {
                        FilterDefinitions = matchingFilterGroup.FilterDefinitions,
                        Keyword = matchingFilterGroup.Keyword,
                        IsPreselected = afc.IsPreselected ?? matchingFilterGroup.IsPreselected,
                        CustomFunctions = matchingFilterGroup.CustomFunctions
                    });
                }
            }
            return result;
        }
    }

    public class Service
    {
        [XmlAttribute]
        public string Id { get; set; }

        [XmlElement("AttachFilesCaption")]
        public List<AttachFileCaption> AttachFilesCaptions { get; set; }

        public override string ToString()
        {
            return this.Id;
        }
    }

    public class AttachFileCaption
    {
        private bool? _isPreselected;

        [XmlText]
        public string FilterKeyword { get; set; }

        [XmlAttribute("Preselected")]
        // ReSharper disable once InconsistentNaming
        public bool PreselectedFromXml { get { return _isPreselected.Value; } set { this._isPreselected = value; } }

        // ReSharper disable once InconsistentNaming
        public bool PreselectedFromXmlSpecified { get { return _isPreselected.HasValue; } }  // This 'property' tells XmlSerializer to serialize PreselectedFromXml property only if it was set explicitly (nullable value with value specified)

        [XmlIgnore]
        public bool? IsPreselected
        {
            get { return this._isPreselected; }
            set { this._isPreselected = value; }
        }

        /// <summary>
        /// Equality and hash use only FilterKeyword, compared ordinally, so captions differing just
        /// in Preselected count as duplicates.
        /// </summary>
        public override bool Equals(object obj)
        {
            var other = obj as AttachFileCaption;
            if (other == null)
            {
                return false;
            }

            if (ReferenceEquals(this, other))
            {
                return true;
            }

            return string.Equals(this.FilterKeyword, other.FilterKeyword);
        }

        public override int GetHashCode()
        {
            return this.FilterKeyword != null ? this.FilterKeyword.GetHashCode() : 0;
        }

        public override string ToString()
        {
            return string.Format("{0}, preselected {1}", this.FilterKeyword, this.IsPreselected.HasValue ? this.IsPreselected.Value.ToString() : "-");
        }
    }
}
