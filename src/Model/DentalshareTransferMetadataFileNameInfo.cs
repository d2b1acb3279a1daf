/*
 * Immutable result of parsing a transfer-metadata file name. It holds the project id, sender,
 * recipient, and the creation stamp both as raw digits and as a parsed UTC value. Only this
 * assembly can create it.
 */
using System;

namespace RenriNex.Model
{
    public class DentalshareTransferMetadataFileNameInfo
    {
        internal DentalshareTransferMetadataFileNameInfo(string projectId, string sender, string recipient, string creationDateString, DateTime creationDate)
        {
            this.ProjectId = projectId;
            this.Sender = sender;
            this.Recipient = recipient;
            this.CreationDateString = creationDateString;
            this.CreationDate = creationDate;
        }

        public string Recipient { get; private set; }

        public string Sender { get; private set; }

        public DateTime? CreationDate { get; private set; }

        public string CreationDateString { get; private set; }

        public string ProjectId { get; private set; }
    }
}
