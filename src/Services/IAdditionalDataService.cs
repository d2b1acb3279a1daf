using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using RenriNex.Services;
using RenriNex.ViewModels;

namespace RenriNex.Services;

/// <summary>
/// Contract for collecting extra per-case data. Callers are expected to check NeedsAdditionalData,
/// gather a string value for each identifier that still needs one, and only then pass the same
/// identifier/value pairs to CreatePreview or CreateFile. CreatePreview throws if that acquisition
/// was skipped. CreateFile returns a nullable FileInfo, so callers must handle the case where no
/// file is produced.
/// </summary>
public interface IAdditionalDataService
{
    /// <summary>
    /// If <paramref name="id"/> references a container that has data, or a container with data has an equal value this value is returned.
    /// </summary>
    Task<bool> HasAdditionalData(AdditionalDataIdentifier id);

    /// <summary>
    /// Checks whether the given identifier needs additional data.
    /// </summary>
    Task<bool> NeedsAdditionalData(AdditionalDataIdentifier id);

    /// <summary>
    /// If <paramref name="id"/> references a container that has data, this data is returned.
    /// Returns an 'empty' container if there is no data.
    /// </summary>
    Task<AdditionalDataContainer> GetAdditionalData(AdditionalDataIdentifier id);

    /// <summary>
    /// If <paramref name="newValueContainer"/> references a container that has data, this value is updated.
    /// </summary>
    Task<AdditionalDataContainer> AddOrUpdate(AdditionalDataContainer newValueContainer);

    /// <summary>
    /// Returns a list of tuples. First entry is the AdditionalDataIdentifier, second is a bool indicating necessity (false, if there is already data).
    /// </summary>
    Task<List<(AdditionalDataIdentifier, bool)>> NeedsAdditionalData(List<AdditionalDataIdentifier> identifiers);

    /// <summary>
    /// Creates a file from the given tuples of <see cref="AdditionalDataIdentifier"/> and their associated
    /// value as string.
    ///
    /// Does not check whether there is already data. If there is already data, and the value is not equal, this value is
    /// put in the file.
    /// </summary>
    /// <param name="identifiers">
    /// List of pair of <see cref="AdditionalDataIdentifier"/> and their associated value.
    /// </param>
    Task<FileInfo?> CreateFile(List<(AdditionalDataIdentifier, string)> identifiers);

    /// <summary>
    /// Returns whether the additional data mechanism is enabled or not.
    /// </summary>
    /// <remarks>
    /// Indicates whether the step in the UI is supposed to be shown.
    /// </remarks>
    bool IsEnabled { get; }

    /// <summary>
    /// Creates a form which requests all the missing data for the given identifiers.
    /// 
    /// Data acquisition must have been performed beforehand, or this method will throw an exception.
    /// </summary>
    Task<System.Windows.Controls.UserControl> CreatePreview(List<(AdditionalDataIdentifier, string)> identifiers);
}
