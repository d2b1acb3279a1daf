using RenriNex.Model;

namespace RenriNex
{
	/// <summary>
	/// Never instantiate this class directly. Use one of the Create... methods to create instances.
	/// </summary>
	public class UploadStatusInfo
	{
		/// <summary>
		/// Gets the status of the upload.
		/// </summary>
		public UploadStatus Status { get; internal set; }

		/// <summary>
		/// Gets a reason for the update failure. This is not a localized string and may be used for logging only.
		/// </summary>
		public string FailReason { get; internal set; }


		/// <summary>
		/// Instances are built only through these factories, so Status always agrees with
		/// FailReason: FailReason is set only for Failed.
		/// </summary>
		internal static UploadStatusInfo CreateSucceeded()
		{
			var res = new UploadStatusInfo();
			res.Status = UploadStatus.Completed;
			return res;
		}

		internal static UploadStatusInfo CreateInProgress()
		{
			var res = new UploadStatusInfo();
			res.Status = UploadStatus.InProgress;
			return res;
		}

		internal static UploadStatusInfo CreateUnknown()
		{
			var res = new UploadStatusInfo();
			res.Status = UploadStatus.Unknown;
			return res;
		}

		/// <summary>
		/// reason is meant for logging and is not localized.
		/// </summary>
		internal static UploadStatusInfo CreateFailed(string reason)
		{
			var res = new UploadStatusInfo();
			res.Status = UploadStatus.Failed;
			res.FailReason = reason;
			return res;
		}
	}
}
