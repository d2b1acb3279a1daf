/*
 * Builds attachment file names from a project id, sender, receiver, an optional suffix and an
 * extension. It rejects any null or empty required part with ArgumentNullException.
 */
using System;

namespace RenriNex.Utils;

public class FileNameHelper
{
    public static string GenerateDentalShareFileName(string projectId, string senderId, string receiverId,
        string extension, string optionalString = null)
    {
        if (string.IsNullOrEmpty(projectId))
        {
            throw new ArgumentNullException("projectId");
        }
        if (string.IsNullOrEmpty(senderId))
        {
            throw new ArgumentNullException("senderId");
        }
        if (string.IsNullOrEmpty(receiverId))
        {
            throw new ArgumentNullException("receiverId");
        }
        if (string.IsNullOrEmpty(extension))
        {
            throw new ArgumentNullException("extension");
        }

        // Example: ("P1", "ABC", "Xyz", "PDF", "x") gives "P1-x-from(abc)-to(xyz).pdf". A leading
        // dot and hyphen are added when missing. The ids and extension are lower-cased, but the
        // project id and suffix keep their case.
        if (!extension.StartsWith('.'))
        {
            extension = "." + extension;
        }

        if (!string.IsNullOrEmpty(optionalString) && !optionalString.StartsWith('-'))
        {
            optionalString = "-" + optionalString;
        }

        return
            $"{projectId}{optionalString}-from({senderId.ToLowerInvariant()})-to({receiverId.ToLowerInvariant()}){extension.ToLowerInvariant()}";
    }

        /// <summary>
        /// Uses the 17-digit creation timestamp as the suffix, so the name reads "P1-&lt;17
        /// digits&gt;-from(...)...".
        /// </summary>
        public static string GenerateDentalShareFileName(string projectId, string senderId, string receiverid, string extension, DateTime creationDate)
        {
            return GenerateDentalShareFileName(projectId, senderId, receiverid, extension, creationDate.GetDateAsSortableString());
        }
}
