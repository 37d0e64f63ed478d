/*
 * Logging contract that exposes its entries as an ObservableCollection of BuildLogEntry. Log takes
 * a LogLevel defaulting to Info, and five helpers each name one level.
 */
using System.Collections.ObjectModel;
using Website2ApkBuilder.Core.Models;

namespace Website2ApkBuilder.Core.Interfaces
{
    public interface ILoggerService
    {
        ObservableCollection<BuildLogEntry> Entries { get; }
        void Log(string message, LogLevel level = LogLevel.Info);
        void LogInfo(string message);
        void LogSuccess(string message);
        void LogWarning(string message);
        void LogError(string message);
        void LogDebug(string message);
        void Clear();
    }
}
