/*
 * Contract for creating a keystore from options, checking a keystore's path, passwords and alias,
 * and getting or creating a debug keystore returned as a string.
 */
using System.Threading.Tasks;
using Website2ApkBuilder.Core.Models;

namespace Website2ApkBuilder.Core.Interfaces
{
    public interface IKeystoreService
    {
        Task<bool> GenerateKeystoreAsync(KeystoreGenerationOptions options);
        Task<bool> ValidateKeystoreAsync(string keystorePath, string password, string alias, string keyPassword);
        string GetOrCreateDebugKeystore();
    }
}
