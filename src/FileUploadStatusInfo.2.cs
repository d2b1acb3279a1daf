using DentalConfig;
using System.Windows;

namespace RenriNex
{
	/// <summary>
	/// Daten aus dem UploadServcie übernehmen
	/// </summary>
	public class FileUploadStatusInfo
	{
		/// <summary>
		/// null means no matching upload job, or one that was stopped, canceled, aborted or
		/// modified; true means finished; false means still queued or running.
		/// </summary>
		private bool? _status = null;
		/// <summary>
		/// Files start selected, so by default everything listed is a candidate for upload.
		/// </summary>
		private bool _selected = true;
		private string _JobKey;

		public bool? status 
		{ 
			get {return _status;}
			set { _status = value; }
		}
		/// <summary>
		/// Read-only and the same for every entry; it follows the global selective-reupload
		/// setting.
		/// </summary>
		public bool visibility
		{
			get
			{
				return ConfigBase.ApplicationSettings.DentalshareUploadAllowSelectiveReupload;
			}
		}
		/// <summary>
		/// Set only when a matching job exists on the upload service; null means matching falls
		/// back to Project and Filename.
		/// </summary>
		public string FullPath { get; set; }
		public string JobKey {
			get { return _JobKey; }
			set { _JobKey = value; }
		}
		public string Filename { 
			get; set;
		}
		public bool selected { 
			get {return _selected;}
			set {
				_selected = value;
			}
		}
		public string Project { get; set; }

        public string Recipient { get; set; }
	}
}
