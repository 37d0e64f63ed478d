/*
 * Keeps an in-memory, observable list of timestamped log entries that the rest of the application
 * writes through level-specific helpers. Every helper funnels into Log. Log adds the entry
 * directly when called on the UI thread and otherwise queues it to the WPF dispatcher, because a
 * bound ObservableCollection must be changed on the thread that owns it.
 */
using Website2ApkBuilder.Core.Interfaces;
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Diagnostics;
using System.Security.Cryptography;

namespace Website2ApkBuilder.Infrastructure.Logging;

public class LoggerService : ILoggerService
{
    public void Log(string message, Core.Models.LogLevel level = Core.Models.LogLevel.Info)
    {
        var entry = new Core.Models.BuildLogEntry
        {
            Message = message,
            Level = level,
            Timestamp = DateTime.Now
        };

        var application = System.Windows.Application.Current;
        if (application != null && application.Dispatcher != null && !application.Dispatcher.CheckAccess())
        {
            // BeginInvoke returns at once, so an entry logged from a background thread shows up in
            // Entries slightly after the call returns.
            application.Dispatcher.BeginInvoke(new Action(() =>
            {
                lock (Entries)
                {
                    Entries.Add(entry);
                }
            }));
        }
        else
        {
            lock (Entries)
            {
                Entries.Add(entry);
            }
        }
    }

    public void LogInfo(string message) => Log(message, Core.Models.LogLevel.Info);
    public void LogSuccess(string message) => Log(message, Core.Models.LogLevel.Success);
    public void LogWarning(string message) => Log(message, Core.Models.LogLevel.Warning);
    public void LogError(string message) => Log(message, Core.Models.LogLevel.Error);
    public void LogDebug(string message) => Log(message, Core.Models.LogLevel.Debug);

    public ObservableCollection<Core.Models.BuildLogEntry> Entries { get; } = new();

    public void Clear() => Entries.Clear();
}
