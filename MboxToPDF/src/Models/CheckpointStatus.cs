/*
 * States a conversion checkpoint can be in: running, finished, cancelled.
 */
namespace MboxToPDF.Models
{
    public enum CheckpointStatus { InProgress, Completed, Cancelled }
}
