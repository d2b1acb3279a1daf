// Stand-in for the host program's file filters (DentalConfig.FileFilters): copy rules that pick
// a treatment's files by wildcard, and the selection model the upload dialogs show. No WPF type.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Xml.Serialization;

namespace DentalConfig.FileFilters
{
    /// <summary>
    /// A copy rule, stored as
    /// &lt;FilterGroup Keyword="STL" IsPreselected="true"&gt;&lt;FilterDefinitions&gt;&lt;Filter&gt;*.stl&lt;/Filter&gt;&lt;/FilterDefinitions&gt;&lt;/FilterGroup&gt;.
    /// A filter is a wildcard pattern relative to the treatment folder; it may name a sub-folder
    /// ("Export\*.pdf") and "{ProjectId}" stands for the project id.
    /// </summary>
    public class FilterGroup
    {
        [XmlAttribute]
        public string Keyword { get; set; }

        [XmlAttribute]
        public bool IsPreselected { get; set; }

        [XmlArrayItem("Filter")]
        public List<string> FilterDefinitions { get; set; } = new List<string>();

        /// <summary>Ids of host functions (IFilterCustomFunctionService) offered with the group.</summary>
        [XmlArrayItem("CustomFunction")]
        public List<string> CustomFunctions { get; set; } = new List<string>();

        /// <summary>
        /// The files of dir that match any filter, case-insensitively, each once, in filter order.
        /// A missing folder gives no files.
        /// </summary>
        public IEnumerable<string> GetFiles(string dir, string projectId)
        {
            var result = new List<string>();
            if (string.IsNullOrEmpty(dir) || FilterDefinitions == null)
            {
                return result;
            }
            var options = new EnumerationOptions { MatchCasing = MatchCasing.CaseInsensitive };
            foreach (string definition in FilterDefinitions.Where(d => !string.IsNullOrWhiteSpace(d)))
            {
                string pattern = definition.Trim().Replace("{ProjectId}", projectId ?? string.Empty).Replace('\\', Path.DirectorySeparatorChar);
                string folder = Path.Combine(dir, Path.GetDirectoryName(pattern) ?? string.Empty);
                if (!Directory.Exists(folder))
                {
                    continue;
                }
                foreach (string file in Directory.GetFiles(folder, Path.GetFileName(pattern), options).OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
                {
                    if (!result.Contains(file, StringComparer.OrdinalIgnoreCase))
                    {
                        result.Add(file);
                    }
                }
            }
            return result;
        }
    }

    /// <summary>One offered group: its files and whether the user selected it.</summary>
    public class FilterGroupSelection : INotifyPropertyChanged
    {
        private bool _isSelected;

        public FilterGroupSelection(FilterGroup group, List<string> files, bool isSelected)
        {
            Group = group;
            Files = files;
            _isSelected = isSelected;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public FilterGroup Group { get; }

        public string Keyword => Group.Keyword;

        /// <summary>Full paths of the files found when the model was built.</summary>
        public List<string> Files { get; }

        public List<string> FileNames => Files.Select(Path.GetFileName).ToList();

        public bool IsSelected
        {
            get { return _isSelected; }
            set
            {
                if (_isSelected != value)
                {
                    _isSelected = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
                }
            }
        }
    }

    /// <summary>
    /// Offers filter groups with the files they find in a treatment folder and keeps which the
    /// user selected. Built by CreateAsync; the selector control binds Groups.
    /// </summary>
    public class FilterInfoModel : INotifyPropertyChanged
    {
        private readonly string _baseDir;
        private readonly string _projectId;
        private CancellationTokenSource _retrievalCts;
        private int _steps;
        private int _currentStep;
        private string _stepId;

        private FilterInfoModel(string caption, string baseDir, string projectId)
        {
            Caption = caption;
            _baseDir = baseDir;
            _projectId = projectId;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>Optional heading shown above the groups.</summary>
        public string Caption { get; }

        public ObservableCollection<FilterGroupSelection> Groups { get; } = new ObservableCollection<FilterGroupSelection>();

        /// <summary>Helpers of the groups' custom functions that let the user pick data.</summary>
        public ObservableCollection<IFilterCustomFunctionDataSelectionHelper> DataSelectionHelpers { get; } = new ObservableCollection<IFilterCustomFunctionDataSelectionHelper>();

        public bool AnySelected => Groups.Any(g => g.IsSelected);

        /// <summary>True when the token was cancelled while the groups' files were searched.</summary>
        public bool IsInitializationCanceled { get; private set; }

        public int Steps
        {
            get { return _steps; }
            set { _steps = value; OnPropertyChanged(nameof(Steps)); }
        }

        public int CurrentStep
        {
            get { return _currentStep; }
            set { _currentStep = value; OnPropertyChanged(nameof(CurrentStep)); }
        }

        public string StepId
        {
            get { return _stepId; }
            set { _stepId = value; OnPropertyChanged(nameof(StepId)); }
        }

        /// <summary>
        /// Each access collects the current files of the selected groups again (one step per
        /// group, StepId the group's keyword), each file once. CancelSelectedFilesRetrieval stops
        /// it, and the files collected so far are returned.
        /// </summary>
        public Task<List<string>> SelectedFilesAsync => RetrieveSelectedFilesAsync();

        /// <summary>
        /// Searches every group's files (groups without a keyword and repeats of a keyword are
        /// skipped). Preselected groups start selected, all of them when selectAll is set. The
        /// service's helpers for the groups' custom functions that are data-selection helpers go
        /// to DataSelectionHelpers. A cancelled token returns the model with
        /// IsInitializationCanceled set.
        /// </summary>
        public static async Task<FilterInfoModel> CreateAsync(IEnumerable<FilterGroup> filterGroups, string caption, string baseDir, string projectId, bool selectAll, IFilterCustomFunctionService customFunctionService, CancellationToken cancellationToken)
        {
            var model = new FilterInfoModel(caption, baseDir, projectId);
            var groups = (filterGroups ?? Enumerable.Empty<FilterGroup>())
                .Where(g => g != null && !string.IsNullOrEmpty(g.Keyword))
                .GroupBy(g => g.Keyword, StringComparer.InvariantCultureIgnoreCase)
                .Select(g => g.First())
                .ToList();
            try
            {
                foreach (FilterGroup group in groups)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    List<string> files = await Task.Run(() => group.GetFiles(baseDir, projectId).ToList(), cancellationToken).ConfigureAwait(false);
                    var selection = new FilterGroupSelection(group, files, selectAll || group.IsPreselected);
                    selection.PropertyChanged += (s, e) => model.OnPropertyChanged(nameof(AnySelected));
                    model.Groups.Add(selection);
                }
                cancellationToken.ThrowIfCancellationRequested();
            }
            catch (OperationCanceledException)
            {
                model.IsInitializationCanceled = true;
                return model;
            }
            if (customFunctionService != null)
            {
                foreach (string id in groups.Where(g => g.CustomFunctions != null).SelectMany(g => g.CustomFunctions).Distinct())
                {
                    if (customFunctionService.GetFilterCustomFunctionHandlerHelper(id) is IFilterCustomFunctionDataSelectionHelper helper)
                    {
                        model.DataSelectionHelpers.Add(helper);
                    }
                }
            }
            return model;
        }

        public void CancelSelectedFilesRetrieval()
        {
            _retrievalCts?.Cancel();
        }

        private async Task<List<string>> RetrieveSelectedFilesAsync()
        {
            var cts = new CancellationTokenSource();
            _retrievalCts = cts;
            var selected = Groups.Where(g => g.IsSelected).ToList();
            var result = new List<string>();
            Steps = selected.Count;
            CurrentStep = 0;
            foreach (FilterGroupSelection group in selected)
            {
                if (cts.IsCancellationRequested)
                    break;
                StepId = group.Keyword;
                List<string> files = await Task.Run(() => group.Group.GetFiles(_baseDir, _projectId).ToList());
                result.AddRange(files.Where(f => !result.Contains(f, StringComparer.OrdinalIgnoreCase)));
                CurrentStep++;
            }
            return result;
        }

        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    /// <summary>A host function run on a group's files.</summary>
    public interface IFilterCustomFunctionHandler
    {
    }

    /// <summary>A host helper that belongs to a custom function.</summary>
    public interface IFilterCustomFunctionHandlerHelper
    {
    }

    /// <summary>A helper that lets the user pick data; raises NotifySelectionClosed when done.</summary>
    public interface IFilterCustomFunctionDataSelectionHelper : IFilterCustomFunctionHandlerHelper
    {
        bool BlockWindowOnSelection { get; }

        ICommand SelectFilesCommand { get; }

        event EventHandler NotifySelectionClosed;
    }

    public interface IFilterCustomFunctionService
    {
        string GetCustomFunctionIdTranslation(string customFunctionId);

        IFilterCustomFunctionHandler GetFilterCustomFunctionHandler(string customFunctionId, string basedir, string projectId);

        IFilterCustomFunctionHandler GetFilterCustomFunctionHandler(string customFunctionId, string basedir, string projectId, string inputFile);

        IFilterCustomFunctionHandlerHelper GetFilterCustomFunctionHandlerHelper(string customFunctionId);
    }

    public interface IFilterCustomFunctionHandlerFactory
    {
        IFilterCustomFunctionHandler Create(string customFunctionId, string basedir, string projectId);

        IFilterCustomFunctionHandler Create(string customFunctionId, string basedir, string projectId, string inputFile);

        IFilterCustomFunctionHandlerHelper CreateHelper(string customFunctionId);
    }
}
