/*
 * Keeps a table from translation keys for attachment categories to the file extensions that can be
 * attached directly. It turns that table into a file-dialog filter string, and it can append a
 * prototype tag to window titles.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using RenriNex.ViewModels;
using DentalConfig;
using DentalDB;
using DentalDB.Config;

namespace RenriNex.Utils;

internal class Helper
{
    static Helper()
    {
        // Filled once by the static constructor. The property has an internal setter, so replacing
        // it changes every later filter and extension list.
        DirectAttachableExtensions = new MultiValueDictionary<string, string>();
        DirectAttachableExtensions.AddValues("Dentalshare.FileAttachmentType.Image", new List<string> {".jpg", ".png"});
        DirectAttachableExtensions.AddValues("Dentalshare.FileAttachmentType.Text", new List<string> {".txt"});
        DirectAttachableExtensions.AddValues("Dentalshare.FileAttachmentType.PDF", new List<string> {".pdf"});
    }

    internal static MultiValueDictionary<string, string> DirectAttachableExtensions { get; set; }

    public static IEnumerable<string> GetSupportedExtensions()
    {
        return DirectAttachableExtensions.SelectMany(a => a.Value);
    }

    public static string GetFileDialogFilter(bool includeAllSupportedAsOption)
    {
        // Each category becomes "label|*.jpg;*.png", with the label read from the translation of
        // the category key.
        var filterEntries = DirectAttachableExtensions.Select(kvp =>
            string.Format("{0}|{1}", ConfigBase.Translation[kvp.Key],
                string.Join(";", kvp.Value.Select(ext => "*" + ext)))).ToList();

        if (includeAllSupportedAsOption)
        {
            // Optional first entry whose pattern lists every supported extension, such as
            // "*.jpg;*.png;*.txt;*.pdf", under the translated "Any" label.
            filterEntries.Insert(0, string.Format("{0}|{1}", ConfigBase.Translation["Dentalshare.FileAttachmentType.Any"],
                string.Join(";", GetSupportedExtensions().Select(ext => "*" + ext))));
        }

        // Joining with "|" gives the alternating label|pattern form that Windows file-dialog
        // Filter strings use.
        return string.Join("|", filterEntries);
    }

    public static string AppendPrototypeWarningToTitleStringIfRequired(string currentTitle)
    {
        // The tag is added only when a prototype flag is set and the tag isn't empty. A blank
        // title becomes just the tag, and "Main" becomes "Main - <tag>".
        if (ApplicationSettings.IsInternalOrPrototypeVersion ||
            (ApplicationSettings.IsDentalSharePrototypeRelease.GetValueOrDefault(false))
           )
        {
            if (!string.IsNullOrEmpty(ApplicationSettingsDB.InternalOrPrototypeVersionTagDefault))
            {
                if (string.IsNullOrWhiteSpace(currentTitle))
                {
                    return ApplicationSettingsDB.InternalOrPrototypeVersionTagDefault;
                }
                else
                {
                    return currentTitle + " - " + ApplicationSettingsDB.InternalOrPrototypeVersionTagDefault;
                }
            }
        }

        return currentTitle;
    }
}
