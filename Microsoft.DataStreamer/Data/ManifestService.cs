using System;
using System.Linq;
using System.Threading.Tasks;

namespace Microsoft.DataStreamer.Data
{
    /// <summary>
    /// Holds a source's manifest: loaded from the source, or generated from the workbook's
    /// channel count when the source sends none.
    /// </summary>
    public class ManifestService
    {
        private readonly Core.IStreamerWorkbook _workbook;
        private readonly IDataSource _dataSource;

        public ManifestService(Core.IStreamerWorkbook workbook, IDataSource dataSource)
        {
            _workbook = workbook;
            _dataSource = dataSource;
        }

        public DataSourceManifest Manifest { get; private set; }

        /// <summary>
        /// Parses the manifest, throwing when it is malformed. A manifest that does not match the
        /// workbook's is used only when the user agrees. The sheets are then laid out for it.
        /// </summary>
        public void Load(string json)
        {
            var manifest = DataSourceManifest.Parse(json);
            if (CheckMismatched(manifest))
            {
                Manifest = manifest;
                _workbook.ReRenderManifestWorksheets();
                _workbook.OnDimensionsChange(_workbook);
            }
        }

        public Task SetManifest(string json)
        {
            Load(json);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Generates a manifest unless the source gave one.
        /// </summary>
        public void GenerateNew()
        {
            if (Manifest == null || Manifest.IsGenerated)
            {
                OverrideManifest(null);
            }
        }

        public void OverrideManifest(int? channelCount)
        {
            var count = channelCount ?? _workbook.ChannelCount.Value;
            Manifest = new DataSourceManifest
            {
                Id = Guid.NewGuid().ToString(),
                Version = "1.0",
                Name = _dataSource.DisplayName,
                IsGenerated = true,
                DataInterval = _workbook.DataDelay.Value,
                Channels = Enumerable.Range(1, count).Select(i => new DataSourceManifest.Channel { Name = $"Channel {i}" }).ToList()
            };
        }

        /// <summary>
        /// Returns false when the user refuses a source manifest that differs from the one the
        /// workbook's manifest sheet was made with.
        /// </summary>
        public bool CheckMismatched()
        {
            return CheckMismatched(Manifest);
        }

        private bool CheckMismatched(DataSourceManifest manifest)
        {
            var existingId = _workbook.GetExistingId(out var existingGenerated);
            if (manifest == null || manifest.IsGenerated || existingGenerated || string.IsNullOrEmpty(existingId) ||
                existingId == manifest.Id)
            {
                return true;
            }
            return _workbook.PromptMismatched();
        }

        /// <summary>
        /// Drops channels that have no name and no sub-channels.
        /// </summary>
        public void ClearGhostChannels()
        {
            Manifest?.Channels.RemoveAll(c => string.IsNullOrWhiteSpace(c.Name) && !(c.SubChannels?.Count > 0));
        }
    }
}
