/*
 * Contract exposing a BuildEnvironmentInfo property and an async call that returns a refreshed
 * BuildEnvironmentInfo.
 */
using System.Threading.Tasks;
using Website2ApkBuilder.Core.Models;

namespace Website2ApkBuilder.Core.Interfaces
{
    public interface IEnvironmentDiagnosticService
    {
        BuildEnvironmentInfo EnvironmentInfo { get; }
        Task<BuildEnvironmentInfo> RefreshDiagnosticsAsync();
    }
}
