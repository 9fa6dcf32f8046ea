/*
 * Contract for tracking a batch conversion: Begin returns an id that later calls use to record
 * each message's success or failure, then complete, reload or delete the checkpoint.
 */
using System.Collections.Generic;
using MboxToPDF.Models;

namespace MboxToPDF.Services
{
    public interface IConversionCheckpointService
    {
        string Begin(string mboxFilePath, string outputFolder, string namingFormat, IReadOnlyList<EmailItem> emails);

        void MarkSuccess(string checkpointId, int messageIndex, string outputPath);

        void MarkFailed(string checkpointId, int messageIndex, string error);

        void Complete(string checkpointId);

        ConversionCheckpoint FindIncomplete();

        ConversionCheckpoint Load(string checkpointId);

        void Delete(string checkpointId);
    }
}
