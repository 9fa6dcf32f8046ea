/*
 * Log entry severities; LogEntry maps each to a colour and icon.
 */
namespace MboxToPDF.Models
{
    public enum LogLevel { Success, Failed, Info, Warning }
}
