// Stand-in for the transfer service's data types (DentalShareServiceInterface): only the members
// RenriNex calls. DentalShareConn in this project fills them.
using System;
using System.Xml.Serialization;

namespace DentalShareServiceInterface
{
    /// <summary>
    /// Another account of the caller's domain. UserName is "user@domain".
    /// </summary>
    public class TargetUser
    {
        public string UserName { get; set; }
        public string DisplayName { get; set; }
        public string Description { get; set; }
        public string ImgURL { get; set; }
        public TargetUserService[] Services { get; set; }
        public PropertyInfo[] PropertyInfo { get; set; }
    }

    public class TargetUserService
    {
        public string TechnicalName { get; set; }
        public string Description { get; set; }
    }

    /// <summary>
    /// Hash is the SHA-256 of the content in hex.
    /// </summary>
    public class PropertyInfo
    {
        public string PropertyName { get; set; }
        public string Hash { get; set; }
        public DateTime LastChanged { get; set; }
    }

    public class Property : PropertyInfo
    {
        public byte[] Content { get; set; }
    }

    /// <summary>
    /// One upload. Status is "Finished" once the file is in the recipient's inbox, "Aborted" when
    /// it could not be delivered (Reason says why). Modified: the source changed after the upload.
    /// </summary>
    public class JobInfo
    {
        public string JobKey { get; set; }
        public string UploadID { get; set; }
        public string Summary { get; set; }
        public int QueuePosition { get; set; }
        public string Filename { get; set; }
        public string FullPath { get; set; }
        public string Project { get; set; }
        public string Recipient { get; set; }
        public string Status { get; set; }
        public string Reason { get; set; }
        public DateTime? FinishedAt { get; set; }
        [XmlIgnore]
        public bool Modified { get; set; }
    }

    public class SignupInformation
    {
        internal readonly string Domain, Username, Password, Name, Homepage, Email, Description;

        public SignupInformation(string domain, string username, string password, string name, string dongleSerial, string homepage, string reserved, string email, string description)
        {
            Domain = domain;
            Username = username;
            Password = password;
            Name = name;
            Homepage = homepage;
            Email = email;
            Description = description;
        }
    }
}

namespace DentalShareServiceInterface.Events
{
    public class UploadQueueChange
    {
        public bool Finished { get; set; }
        public string JobKey { get; set; }
    }
}
