/*
 * Contract for building a ProjectConfiguration into a BuildResult, with optional progress reports
 * and cancellation, plus listing connected devices as strings and installing an APK on one.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Website2ApkBuilder.Core.Models;

namespace Website2ApkBuilder.Core.Interfaces
{
    public interface IAndroidBuildService
    {
        Task<BuildResult> BuildAsync(ProjectConfiguration project, IProgress<BuildProgressReport>? progress = null, CancellationToken cancellationToken = default);
        Task<bool> InstallOnDeviceAsync(string apkPath, string? deviceId = null);
        Task<List<string>> GetConnectedDevicesAsync();
    }
}
