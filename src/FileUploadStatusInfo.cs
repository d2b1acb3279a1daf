/*
 * Holds one file's upload state for the selection dialog. It starts selected with unknown status,
 * and its visibility follows the global selective re-upload setting, not per-file data.
 */
#region Using Directives


#endregion


namespace RenriNex
{
    public class FileUploadStatusInfo
    {
        bool _selected = true;
        public string FullPath { get; set; }
        string _JobKey;
        public string JobKey { get { return _JobKey; } set { _JobKey = value; } }
        public string Filename { get; set; }
        public bool selected { get { return _selected; } set { _selected = value; } }
        public string Project { get; set; }
        public string Recipient { get; set; }
        public bool visibility { get { return DentalConfig.ConfigBase.ApplicationSettings.DentalshareUploadAllowSelectiveReupload; } }
        /// <summary>
        /// null == unknown
        /// true == uploaded files
        /// false == uploading
        /// </summary>
        bool? _status = null;
        /// <summary>
        /// Stays null when no matching job was found or when the job was stopped, cancelled,
        /// aborted or modified.
        /// </summary>
        public bool? status { get { return _status; } set { _status = value; } }
    }
}
