using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Alphaleonis.Win32.Filesystem;
using DentalShareServiceInterface;

namespace RenriNex
{
	/// <summary>
	/// Keyed by the local file path as chosen by the user; each value holds the matching job state
	/// on the upload service.
	/// </summary>
	public class FileUploadStatusInfoContainer : Dictionary<string, FileUploadStatusInfo>
	{
        private string _projectId;
		private string _recipient;

        public FileUploadStatusInfoContainer(string projectId, string recipient) : base()
		{
            _projectId = projectId;
			_recipient = recipient;
		}

		public List<FileUploadStatusInfo> GetUploadInfos()
		{
			return Values.ToList();
		}

		/// <summary>
		/// True when at least one file already has a queued, running or finished job.
		/// </summary>
		public bool HasJobsInProgress
		{
			get
			{
				return Values.Any(uf => uf.status != null);
			}
		}

		public bool AllUploadedOrInProgress
		{
			get
			{
				return !Values.Any(fi => fi.status == null);
			}
		}

		public bool AnySelected
		{
			get
			{
				return Values.Any(i => i.selected);
			}
		}

		/// <summary>
		/// Returns the keys whose jobs are still queued or running; finished and missing jobs are
		/// left out.
		/// </summary>
		public List<string> GetQueued()
		{
			var res = new List<String>();
			foreach (var uploadedFile in this)
			{
				var key = uploadedFile.Key;
				var u = uploadedFile.Value;
				var fileName = Path.GetFileName(uploadedFile.Key);

				if (u.FullPath != null)
				{
					// When a job exists, its stored path must equal the key, so a same-named file
					// from another folder is not counted.
					if (!u.FullPath.Equals(key))
						continue;

					if (u.status == null)
						continue;

					if ((bool)u.status)
						continue;

					res.Add(key);
					continue;
				}

				if (u.Project.Equals(_projectId) && u.Filename.Equals(fileName))
				{
					if (u.status == null)
						continue;

					if ((bool)u.status)
						continue;

					res.Add(key);
					continue;
				}
			}
			return res;
		}

		/// <summary>
		/// Returns the selected keys to upload; finished ones are included only when
		/// reuploadUploaded is true. Entries with no job, or a stopped one, are always included.
		/// </summary>
		public List<string> GetFilesForUpload(bool reuploadUploaded = false)
		{
			var res = new List<string>();
			foreach (var uploadedFile in this)
			{
				var key = uploadedFile.Key;
				var u = uploadedFile.Value;
				var fileName = Path.GetFileName(uploadedFile.Key);

				if (u.FullPath != null)
				{
					if (!u.selected || !u.FullPath.Equals(key))
						continue;
					if (!reuploadUploaded)
						if (u.status ?? false)
							continue;

                    res.Add(key);
                    continue;
				}

				if (u.selected && u.Project.Equals(_projectId) && u.Filename.Equals(fileName))
				{
					if (!reuploadUploaded)
						if (u.status ?? false)
							continue;

					res.Add(key);
				}
			}
			return res;
		}

		public static FileUploadStatusInfoContainer Create(DentalShareConn conn, string projectId, IEnumerable<string> files2Upload, string recipient)
		{
            var infos = new FileUploadStatusInfoContainer(projectId, recipient);

			JobInfo[] jobInfo = null;
			try
			{
				// Any failure from the service is wrapped so that callers only need to handle the
				// connector exception.
				jobInfo = conn.ListUploadJobs();
			}
			catch (Exception e)
			{
				throw new RenriNexException("ListUploadJobs", e);
			}

			foreach (string fileToUpload in files2Upload)
			{
				var fileName = Path.GetFileName(fileToUpload);

				var info = new FileUploadStatusInfo();
                info.Project = projectId;
				info.Filename = fileName;
				info.Recipient = recipient;

				infos.Add(fileToUpload, info);

				// If several jobs match, the last one in the list wins.
				foreach (var ji in jobInfo)
				{
					if (ji.Project.Equals(projectId) && ji.Filename.Equals(fileName) && ji.Recipient.Equals(recipient))
					{
						info.FullPath = ji.FullPath;
						info.JobKey = ji.JobKey;
						// Modified or ended jobs count as not uploaded, so the file is offered
						// again.
						if (ji.Modified || ji.Status.Equals("Stopped") || ji.Status.Equals("Canceled") || ji.Status.Equals("Aborted"))
						{
							info.status = null;
						}
						else if (ji.Status.Equals("Finished"))
						{
							info.status = true;
						}
						else
						{
							info.status = false;
						}
					}
				}
			}

			return infos;
		}
	}
}
