/*
 * A process step stored as XML attributes; Description is written only when non-empty.
 */
using System.ComponentModel;
using System.Xml.Serialization;

namespace RenriNex.Model
{
    public class ProcessStep
    {
        public ProcessStep()
        {
            
        }

        public ProcessStep(string id, string defaultDescription)
        {
            this.Id = id;
            // Description is kept only when it differs from the id, so new ProcessStep("a", "a")
            // serializes just Id.
            if (id != defaultDescription)
            {
                this.Description = defaultDescription;
            }
        }

        [XmlAttribute]
        public string Id { get; set; }

        [XmlAttribute]
        public string Description { get; set; }

        [XmlIgnore]
        public bool DescriptionSpecified { get { return (string.IsNullOrEmpty(this.Description) == false); } }
    }
}
