/*
 * Keeps one protected string per account as a ".bin" file in a directory, by default under the
 * user's local application data. Set encodes the value as UTF-8, protects it and overwrites the
 * file; Get reverses those steps; Delete removes the file.
 */
using System;
using System.IO;
using System.Text;

namespace MibeZa.Core.Storage
{
    /// <summary>
    /// Encrypted-at-rest store for per-feature secrets — one file per
    /// account, sealed with the given protector.
    /// </summary>
    public sealed class SecretStore
    {
        private readonly IDataProtector _protector;
        private readonly string _dir;

        public SecretStore(IDataProtector protector, string? dir = null)
        {
            _protector = protector;
            _dir = dir ?? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "MibeZa", "secrets");
        }

        /// <summary>
        /// The account string goes into the file name as it stands.
        /// </summary>
        private string PathFor(string account) => Path.Combine(_dir, account + ".bin");

        public string? Get(string account)
        {
            try
            {
                string path = PathFor(account);
                if (!File.Exists(path)) return null;
                // Get returns null both for a missing file and for any read or unprotect failure,
                // so callers cannot tell these apart.
                return Encoding.UTF8.GetString(_protector.Unprotect(File.ReadAllBytes(path)));
            }
            catch
            {
                return null;
            }
        }

        public void Set(string account, string value)
        {
            // Set creates the directory on demand and, unlike Get and Delete, lets failures
            // propagate.
            Directory.CreateDirectory(_dir);
            File.WriteAllBytes(PathFor(account),
                _protector.Protect(Encoding.UTF8.GetBytes(value)));
        }

        public void Delete(string account)
        {
            // Errors are ignored, so deleting a missing or locked file does nothing.
            try { File.Delete(PathFor(account)); } catch { }
        }
    }
}
