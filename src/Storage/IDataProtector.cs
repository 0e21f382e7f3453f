namespace MibeZa.Core.Storage {
    /// <summary>Encrypts secrets at rest.</summary>
    public interface IDataProtector {
        byte[] Protect(byte[] plain);
        /// <summary>
        /// Takes the output of Protect and returns the original plain bytes.
        /// </summary>
        byte[] Unprotect(byte[] cipher);
    }
}
