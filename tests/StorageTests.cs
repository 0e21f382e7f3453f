/*
 * Checks SecretStore using a reversible byte-flipping protector and a fresh temp folder for each
 * test. Values must round-trip, be overwritten and be deleted, and the file on disk must differ
 * from the plain text. A protector failure on read must give null rather than an exception.
 */
using System;
using System.IO;
using System.Text;
using MibeZa.Core.Storage;
using Xunit;

namespace MibeZa.Core.Tests
{
    public class StorageTests : IDisposable
    {
        /// <summary>The caller's protector: flips every byte, or refuses to unprotect.</summary>
        private sealed class FlipProtector : IDataProtector
        {
            public bool Broken;
            /// <summary>
            /// Flipping every bit is its own inverse, so Unprotect reuses Protect unless Broken
            /// makes it throw.
            /// </summary>
            public byte[] Protect(byte[] plain) => Array.ConvertAll(plain, b => (byte)~b);
            public byte[] Unprotect(byte[] cipher) =>
                Broken ? throw new InvalidOperationException("bad key") : Protect(cipher);
        }

        /// <summary>
        /// A new GUID per test instance keeps tests from sharing files. Dispose deletes the folder
        /// with everything in it.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "mibeza-" + Guid.NewGuid());
        private readonly FlipProtector _protector = new();

        public void Dispose()
        {
            if (Directory.Exists(_dir)) Directory.Delete(_dir, true);
        }

        [Fact]
        public void SetGetOverwriteDelete()
        {
            var store = new SecretStore(_protector, _dir);
            store.Set("alice", "token-1");
            Assert.Equal("token-1", store.Get("alice"));
            // Each key is stored in its own .bin file under the folder.
            Assert.NotEqual("token-1", Encoding.UTF8.GetString(File.ReadAllBytes(Path.Combine(_dir, "alice.bin"))));

            store.Set("alice", "token-2");
            Assert.Equal("token-2", store.Get("alice"));

            store.Delete("alice");
            Assert.Null(store.Get("alice"));
        }

        [Fact]
        public void GetIsNullWhenUnprotectThrows()
        {
            var store = new SecretStore(_protector, _dir);
            store.Set("alice", "token");
            _protector.Broken = true;
            Assert.Null(store.Get("alice"));
        }
    }
}
