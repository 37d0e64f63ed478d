// Defines the IConfigurationService interface
namespace Website2ApkBuilder.Infrastructure.Configuration
{
    public interface IConfigurationService
    {
        /// <summary>
        /// Get-only property, so callers can read this AppSettings object but never reassign it.
        /// </summary>
        AppSettings Settings { get; }
        void Save();
        void Load();
    }
}
