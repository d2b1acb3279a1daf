using System;
using System.Collections.Generic;
using System.IO;
using System.Security;
using System.Windows.Forms;
using System.Xml.Serialization;
using Alphaleonis.Win32.Filesystem;
using DentalConfig.FileFilters;

namespace RenriNex
{
	/// <summary>
	/// Upload settings read from an XML file; copy rules are stored as repeated FilterGroup
	/// elements.
	/// </summary>
	public class DentalshareUploadSettings
	{
		public bool UseFTPCredentialsForDentalShare { get; set; }
		public string Domain { get; set; }
		[XmlElement("FilterGroup")]
		public List<FilterGroup> CopyRules { get; set; }
		/// <summary>
		/// Deserialization or file errors are passed on to the caller unchanged.
		/// </summary>
		public static DentalshareUploadSettings LoadFromFile(string fileName)
		{
			XmlSerializer reader = new XmlSerializer(typeof(DentalshareUploadSettings));
			DentalshareUploadSettings retVal = null;

			try
			{
				using (FileStream fs = Alphaleonis.Win32.Filesystem.File.OpenRead(fileName))
				{
					retVal = (DentalshareUploadSettings)reader.Deserialize(fs);
				}
			}
			catch (Exception e)
			{
				throw;
			}


			return retVal;
		}
	}
}
