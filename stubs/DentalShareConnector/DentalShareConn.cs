// Stand-in for the transfer service's client (DentalShareConnector). It does the service's work on
// this machine, in the folder named by RENRINEX_SERVICE_DIR (default: RenriNexService in the temp
// folder):
//   accounts.xml                            Account elements (Domain, UserName, Password, DisplayName,
//                                           Description, ImgURL) with Service children (TechnicalName,
//                                           Description); seeded from accounts.sample.xml beside this
//                                           assembly when missing
//   properties/DOMAIN/USER/NAME             one file per user property (e.g. WorkParamsDB); each file
//                                           of properties.sample beside this assembly is seeded when
//                                           missing
//   inbox/DOMAIN/USER/PROJECT/FILE          the delivered uploads
//   jobs.xml                                the upload jobs taken
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Xml.Linq;
using System.Xml.Serialization;
using DentalShareServiceInterface;
using DentalShareServiceInterface.Events;

namespace DentalShareConnector
{
    public class DentalShareConn : IDisposable
    {
        const string Finished = "Finished";
        const string Aborted = "Aborted";

        static readonly object _lock = new object();
        static readonly XmlSerializer _jobSerializer = new XmlSerializer(typeof(List<JobInfo>), new XmlRootAttribute("Jobs"));

        readonly string _dir;
        readonly List<Action<UploadQueueChange>> _handlers = new List<Action<UploadQueueChange>>();
        string _dongleId;

        public DentalShareConn()
        {
            _dir = Environment.GetEnvironmentVariable("RENRINEX_SERVICE_DIR");
            if (string.IsNullOrEmpty(_dir))
            {
                _dir = Path.Combine(Path.GetTempPath(), "RenriNexService");
            }
            Directory.CreateDirectory(_dir);
            string home = Path.GetDirectoryName(typeof(DentalShareConn).Assembly.Location);
            lock (_lock)
            {
                if (!File.Exists(AccountsFile))
                {
                    string sample = Path.Combine(home, "accounts.sample.xml");
                    if (File.Exists(sample))
                        File.Copy(sample, AccountsFile);
                    else
                        new XDocument(new XElement("Accounts")).Save(AccountsFile);
                }
                string samples = Path.Combine(home, "properties.sample");
                if (Directory.Exists(samples))
                {
                    foreach (string file in Directory.GetFiles(samples, "*", SearchOption.AllDirectories))
                    {
                        string target = Path.Combine(_dir, "properties", Path.GetRelativePath(samples, file));
                        if (!File.Exists(target))
                        {
                            Directory.CreateDirectory(Path.GetDirectoryName(target));
                            File.Copy(file, target);
                        }
                    }
                }
            }
        }

        string AccountsFile => Path.Combine(_dir, "accounts.xml");
        string JobsFile => Path.Combine(_dir, "jobs.xml");

        /// <summary>
        /// False on a wrong password; AuthenticationException for an unknown user.
        /// </summary>
        public bool Login(string user, string domain, string pw)
        {
            XElement account = FindAccount(LoadAccounts(), user, domain);
            if (account == null)
                throw new AuthenticationException("Unknown user " + user + " in domain " + domain);
            return (string)account.Attribute("Password") == pw;
        }

        public void SelectDongle(string id)
        {
            _dongleId = id;
        }

        /// <summary>
        /// The other accounts of the domain, with their services and property infos.
        /// </summary>
        public TargetUser[] ListTargetUsers(string user, string domain, string pw)
        {
            XDocument doc = LoadAccounts();
            XElement me = Authenticate(doc, user, domain, pw);
            return doc.Root.Elements("Account")
                .Where(a => a != me && Same((string)a.Attribute("Domain"), domain))
                .Select(a => new TargetUser
                {
                    UserName = QualifiedName(a),
                    DisplayName = (string)a.Attribute("DisplayName"),
                    Description = (string)a.Attribute("Description"),
                    ImgURL = (string)a.Attribute("ImgURL"),
                    Services = a.Elements("Service").Select(s => new TargetUserService
                    {
                        TechnicalName = (string)s.Attribute("TechnicalName"),
                        Description = (string)s.Attribute("Description")
                    }).ToArray(),
                    PropertyInfo = Directory.Exists(PropertyDir(a))
                        ? Directory.GetFiles(PropertyDir(a)).Select(ReadProperty).ToArray<PropertyInfo>()
                        : new PropertyInfo[0]
                }).ToArray();
        }

        /// <summary>
        /// Null when the target user or the property does not exist.
        /// </summary>
        public Property GetUserProperty(string user, string domain, string pw, string targetUser, string propertyName)
        {
            XDocument doc = LoadAccounts();
            Authenticate(doc, user, domain, pw);
            XElement target = FindAccount(doc, targetUser, domain);
            string file = target == null ? null : Path.Combine(PropertyDir(target), propertyName);
            return file != null && File.Exists(file) ? ReadProperty(file) : null;
        }

        /// <summary>
        /// 0 on success, 4 when the name is taken in the domain, 11 for a blank name (the codes of
        /// DentalShareHelper's table).
        /// </summary>
        public int SignupNewUser(SignupInformation info)
        {
            lock (_lock)
            {
                XDocument doc = LoadAccounts();
                if (string.IsNullOrWhiteSpace(info.Username))
                    return 11;
                if (FindAccount(doc, info.Username, info.Domain) != null)
                    return 4;
                doc.Root.Add(new XElement("Account", Attr("Domain", info.Domain), Attr("UserName", info.Username),
                    Attr("Password", info.Password), Attr("DisplayName", info.Name), Attr("Description", info.Description),
                    Attr("Email", info.Email), Attr("Homepage", info.Homepage)));
                doc.Save(AccountsFile);
                return 0;
            }
        }

        /// <summary>
        /// Copies the file into the recipient's inbox, records the job and tells the registered
        /// handlers (on a pool thread) that it has finished.
        /// </summary>
        public JobInfo UploadFile(string user, string domain, string pw, string recipient, string file, string projectId)
        {
            JobInfo job;
            lock (_lock)
            {
                XDocument doc = LoadAccounts();
                Authenticate(doc, user, domain, pw);
                List<JobInfo> jobs = ReadJobs();
                job = new JobInfo
                {
                    JobKey = Guid.NewGuid().ToString("N"),
                    UploadID = (jobs.Count + 1).ToString(),
                    Filename = Path.GetFileName(file),
                    FullPath = file,
                    Project = projectId,
                    Recipient = recipient
                };
                try
                {
                    XElement to = FindAccount(doc, recipient, domain) ?? throw new ArgumentException("Unknown recipient " + recipient);
                    string inbox = Path.Combine(_dir, "inbox", (string)to.Attribute("Domain"), (string)to.Attribute("UserName"),
                        string.Join("_", (projectId ?? "").Split(Path.GetInvalidFileNameChars())));
                    Directory.CreateDirectory(inbox);
                    File.Copy(file, Path.Combine(inbox, job.Filename), true);
                    job.Status = Finished;
                }
                catch (Exception e)
                {
                    job.Status = Aborted;
                    job.Reason = e.Message;
                }
                job.FinishedAt = DateTime.Now;
                jobs.Add(job);
                using (var s = File.Create(JobsFile))
                    _jobSerializer.Serialize(s, jobs);
            }
            var change = new UploadQueueChange { Finished = true, JobKey = job.JobKey };
            lock (_handlers)
            {
                foreach (var handler in _handlers)
                    Task.Run(() => handler(change));
            }
            return job;
        }

        public void RegisterOnUploadQueueChanged(Action<UploadQueueChange> handler)
        {
            lock (_handlers)
                _handlers.Add(handler);
        }

        /// <summary>
        /// All recorded jobs, oldest first.
        /// </summary>
        public JobInfo[] ListUploadJobs()
        {
            List<JobInfo> jobs = ReadJobs();
            foreach (JobInfo j in jobs)
            {
                j.Modified = j.Status == Finished && File.Exists(j.FullPath)
                    && File.GetLastWriteTimeUtc(j.FullPath) > j.FinishedAt.GetValueOrDefault().ToUniversalTime();
            }
            return jobs.ToArray();
        }

        public JobInfo GetStatus(string uploadFileId)
        {
            return ListUploadJobs().FirstOrDefault(j => j.JobKey == uploadFileId)
                ?? throw new UnknownJobException("Unknown job " + uploadFileId);
        }

        public void Dispose()
        {
            lock (_handlers)
                _handlers.Clear();
        }

        XDocument LoadAccounts()
        {
            lock (_lock)
                return XDocument.Load(AccountsFile);
        }

        List<JobInfo> ReadJobs()
        {
            lock (_lock)
            {
                if (!File.Exists(JobsFile))
                    return new List<JobInfo>();
                using (var s = File.OpenRead(JobsFile))
                    return (List<JobInfo>)_jobSerializer.Deserialize(s);
            }
        }

        /// <summary>
        /// Name is the plain user name or "user@domain".
        /// </summary>
        static XElement FindAccount(XDocument doc, string name, string domain)
        {
            return doc.Root.Elements("Account").FirstOrDefault(a => Same((string)a.Attribute("Domain"), domain)
                && (Same((string)a.Attribute("UserName"), name) || Same(QualifiedName(a), name)));
        }

        static XElement Authenticate(XDocument doc, string user, string domain, string pw)
        {
            XElement account = FindAccount(doc, user, domain);
            if (account == null || (string)account.Attribute("Password") != pw)
                throw new AuthenticationException("Login failed for " + user + " in domain " + domain);
            return account;
        }

        string PropertyDir(XElement account)
        {
            return Path.Combine(_dir, "properties", (string)account.Attribute("Domain"), (string)account.Attribute("UserName"));
        }

        static Property ReadProperty(string file)
        {
            byte[] content = File.ReadAllBytes(file);
            return new Property
            {
                PropertyName = Path.GetFileName(file),
                Content = content,
                Hash = Convert.ToHexStringLower(SHA256.HashData(content)),
                LastChanged = File.GetLastWriteTime(file)
            };
        }

        static string QualifiedName(XElement account)
        {
            return (string)account.Attribute("UserName") + "@" + (string)account.Attribute("Domain");
        }

        static bool Same(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        static XAttribute Attr(string name, string value)
        {
            return value == null ? null : new XAttribute(name, value);
        }
    }

    public class DentalShareException : Exception
    {
        public DentalShareException(string message) : base(message) { }
    }

    public class AuthenticationException : Exception
    {
        public AuthenticationException(string message) : base(message) { }
    }

    public class UnknownJobException : Exception
    {
        public UnknownJobException(string message) : base(message) { }
    }

    public class ServiceNotStartedException : Exception { }

    public class ServerUnreachableException : Exception { }

    public class WorkParamsSignatureMismatchException : Exception { }
}
