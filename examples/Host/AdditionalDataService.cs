// Stand-in for the host program's IAdditionalDataService (the data of the digital order slip): it
// keeps in memory the addresses it is given, the sender's (LocalAddress of the signed-in user) and
// the recipients' (DentalShareAddress), writes the order slip as a text file of the values, named
// with its time so that a repeat send carries the new slip too, and shows the same text.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using RenriNex;
using RenriNex.Services;

namespace Host
{
    public class AdditionalDataService : IAdditionalDataService
    {
        readonly Dictionary<AdditionalDataIdentifier, AdditionalDataContainer<string>> _data = new Dictionary<AdditionalDataIdentifier, AdditionalDataContainer<string>>();

        public bool IsEnabled => true;

        public Task<bool> HasAdditionalData(AdditionalDataIdentifier id)
        {
            return Task.FromResult(Has(id));
        }

        public Task<bool> NeedsAdditionalData(AdditionalDataIdentifier id)
        {
            return Task.FromResult(!Has(id));
        }

        /// <summary>
        /// The sender's own address is asked for with the given identifiers.
        /// </summary>
        public Task<List<(AdditionalDataIdentifier, bool)>> NeedsAdditionalData(List<AdditionalDataIdentifier> identifiers)
        {
            var ids = identifiers.ToList();
            string sender = DentalShareHelper.Instance.UsernameWithDomain;
            var senderId = AdditionalDataIdentifier.Create(sender, AdditionalDataType.LocalAddress);
            if (sender != null && !ids.Contains(senderId))
                ids.Add(senderId);
            return Task.FromResult(ids.Select(id => (id, !Has(id))).ToList());
        }

        public Task<AdditionalDataContainer> GetAdditionalData(AdditionalDataIdentifier id)
        {
            return Task.FromResult<AdditionalDataContainer>(_data.TryGetValue(id, out var c) ? AdditionalDataContainer<string>.Copy(c) : AdditionalDataContainer<string>.Create(id));
        }

        public Task<AdditionalDataContainer> AddOrUpdate(AdditionalDataContainer newValueContainer)
        {
            var c = AdditionalDataContainer<string>.Copy((AdditionalDataContainer<string>)newValueContainer);
            _data[c.Id] = c;
            return Task.FromResult<AdditionalDataContainer>(AdditionalDataContainer<string>.Copy(c));
        }

        public async Task<FileInfo> CreateFile(List<(AdditionalDataIdentifier, string)> identifiers)
        {
            var file = new FileInfo(Path.Combine(Path.GetTempPath(), "RenriNexOrderSlip", Guid.NewGuid().ToString("N"), $"OrderSlip-{DateTime.Now:yyyyMMdd-HHmmss}.txt"));
            file.Directory.Create();
            await File.WriteAllTextAsync(file.FullName, Slip(identifiers));
            return file;
        }

        public Task<UserControl> CreatePreview(List<(AdditionalDataIdentifier, string)> identifiers)
        {
            var missing = identifiers.FirstOrDefault(i => !Has(i.Item1)).Item1;
            if (missing != null)
                throw new InvalidOperationException("No data yet for " + missing.BusinessId);
            return Task.FromResult(new UserControl { Content = new TextBlock { Text = Slip(identifiers), Margin = new Thickness(10) } });
        }

        bool Has(AdditionalDataIdentifier id)
        {
            return _data.TryGetValue(id, out var c) && !string.IsNullOrEmpty(c.Value);
        }

        /// <summary>
        /// Per identifier: its type and id, then the given value (else the kept one) above the kept
        /// address.
        /// </summary>
        string Slip(List<(AdditionalDataIdentifier, string)> identifiers)
        {
            var text = new StringBuilder();
            foreach (var (id, value) in identifiers)
            {
                var c = _data.TryGetValue(id, out var kept) ? AdditionalDataContainer<string>.Copy(kept) : AdditionalDataContainer<string>.Create(id);
                if (!string.IsNullOrEmpty(value))
                    c.AdditionalValue = value;
                text.AppendLine(id.Type + " " + id.BusinessId + ":").AppendLine(c.ToString()).AppendLine();
            }
            return text.ToString();
        }
    }
}
