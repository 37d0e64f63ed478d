/*
 * License contract: CanBuild gives a per-format answer plus a reason, successful builds are
 * recorded, serial keys are activated, and LicenseChanged carries the new LicenseStatus.
 */
using System;
using Website2ApkBuilder.Core.Models;

namespace Website2ApkBuilder.Core.Interfaces
{
    public interface ILicenseService
    {
        LicenseStatus Status { get; }
        bool IsPro { get; }
        bool CanBuild(BuildFormat format, out string reason);
        void RecordSuccessfulBuild(BuildFormat format);
        bool ActivateSerialKey(string serialKey, out string errorMessage);
        event EventHandler<LicenseStatus> LicenseChanged;
    }
}
