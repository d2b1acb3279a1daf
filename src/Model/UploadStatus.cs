/*
 * Lifecycle states of an upload, from in progress to completion, receipt, failure or unknown.
 */
namespace RenriNex.Model
{
    public enum UploadStatus
    {
        InProgress = 0,
        Completed = 1,
        ReceiptRecieved = 2,
        Failed = 3,
        Unknown = 4,
    }
}
