using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using MboxToPDF.Models;

namespace MboxToPDF.Services
{
    /// <summary>
    /// Keeps each batch run as a JSON file named by its id in a "checkpoints" folder under the
    /// roaming application-data folder, so a run cut short can be offered for resume after a
    /// restart.
    /// </summary>
    public class ConversionCheckpointService : IConversionCheckpointService
    {
        private readonly Dictionary<string, ConversionCheckpoint> _open = new Dictionary<string, ConversionCheckpoint>();

        private static string Folder => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "MboxToPDF", "checkpoints");

        private static string FileOf(string checkpointId) => Path.Combine(Folder, checkpointId + ".json");

        public string Begin(string mboxFilePath, string outputFolder, string namingFormat, IReadOnlyList<EmailItem> emails)
        {
            var cp = new ConversionCheckpoint
            {
                MboxFilePath = mboxFilePath,
                OutputFolder = outputFolder,
                NamingFormat = namingFormat,
                TotalEmails  = emails?.Count ?? 0,
                Status       = CheckpointStatus.InProgress,
            };
            _open[cp.Id] = cp;
            Save(cp);
            return cp.Id;
        }

        public void MarkSuccess(string checkpointId, int messageIndex, string outputPath)
        {
            var cp = Get(checkpointId);
            if (cp == null) return;
            // An index stands in one dictionary only, so a retried failure is counted once.
            cp.Failed.Remove(messageIndex);
            cp.Succeeded[messageIndex] = outputPath ?? string.Empty;
            Save(cp);
        }

        public void MarkFailed(string checkpointId, int messageIndex, string error)
        {
            var cp = Get(checkpointId);
            if (cp == null) return;
            cp.Succeeded.Remove(messageIndex);
            cp.Failed[messageIndex] = error ?? string.Empty;
            Save(cp);
        }

        public void Complete(string checkpointId)
        {
            var cp = Get(checkpointId);
            if (cp == null) return;
            cp.Status      = CheckpointStatus.Completed;
            cp.CompletedAt = DateTime.Now;
            Save(cp);
        }

        public ConversionCheckpoint FindIncomplete()
        {
            if (!Directory.Exists(Folder))
                return null;

            var found = new List<ConversionCheckpoint>();
            foreach (string file in Directory.EnumerateFiles(Folder, "*.json"))
            {
                // A file that cannot be read or parsed is passed over.
                try
                {
                    var cp = JsonSerializer.Deserialize<ConversionCheckpoint>(File.ReadAllText(file));
                    if (cp != null && cp.Status == CheckpointStatus.InProgress)
                        found.Add(cp);
                }
                catch { }
            }
            return found.OrderByDescending(c => c.StartedAt).FirstOrDefault();
        }

        public ConversionCheckpoint Load(string checkpointId)
        {
            string file = FileOf(checkpointId);
            if (!File.Exists(file))
                return null;
            return JsonSerializer.Deserialize<ConversionCheckpoint>(File.ReadAllText(file));
        }

        public void Delete(string checkpointId)
        {
            _open.Remove(checkpointId);
            string file = FileOf(checkpointId);
            if (File.Exists(file))
                File.Delete(file);
        }

        private ConversionCheckpoint Get(string checkpointId)
        {
            if (!_open.TryGetValue(checkpointId, out var cp))
            {
                cp = Load(checkpointId);
                if (cp != null)
                    _open[checkpointId] = cp;
            }
            return cp;
        }

        private static void Save(ConversionCheckpoint cp)
        {
            Directory.CreateDirectory(Folder);
            File.WriteAllText(FileOf(cp.Id), JsonSerializer.Serialize(cp));
        }
    }
}
