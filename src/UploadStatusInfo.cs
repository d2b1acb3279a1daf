/*
 * Pairs an UploadStatus with an optional failure reason. Both setters are internal, and of the
 * four factory methods only CreateFailed sets FailReason, so it stays null in every other case.
 */
#region Using Directives

using RenriNex.Model;

#endregion

namespace RenriNex
{
    public class UploadStatusInfo
    {
        public UploadStatus Status { get; internal set; }
        public string FailReason { get; internal set; }

        /// <summary>
        /// A success is recorded as UploadStatus.Completed.
        /// </summary>
        internal static UploadStatusInfo CreateSucceeded()
        {
            return new UploadStatusInfo() { Status = UploadStatus.Completed };
        }
        internal static UploadStatusInfo CreateInProgress()
        {
            return new UploadStatusInfo() { Status = UploadStatus.InProgress };
        }
        internal static UploadStatusInfo CreateUnknown()
        {
            return new UploadStatusInfo() { Status = UploadStatus.Unknown };
        }
        internal static UploadStatusInfo CreateFailed(string reason)
        {
            return new UploadStatusInfo() { Status = UploadStatus.Failed, FailReason = reason };
        }
    }
}
