/*
 * Gives net48 builds the newer framework members the program calls, as C# extension members, plus
 * an RSA class and a process launcher. A module initializer registers SizedRsa under the RSA names
 * in CryptoConfig before any other code of the module runs, so RSA.Create resolves to it. The
 * public-key import and export read and write SubjectPublicKeyInfo DER with the same rsaEncryption
 * identifier, so each reads what the other writes. Mustamsakati.Process.Start stands in for
 * Process.Start and sends shell launches on Unix to xdg-open.
 */
using System.Formats.Asn1;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;

// What net48 lacks of the newer framework calls the program makes, and Polyfill does not supply.
internal enum HighDpiMode { DpiUnaware, SystemAware, PerMonitor, PerMonitorV2, DpiUnawareGdiScaled }

internal static class Compatibility
{
    /// <summary>
    /// The algorithm identifier an RSA SubjectPublicKeyInfo carries; import rejects any other and
    /// export writes it.
    /// </summary>
    private const string RsaEncryption = "1.2.840.113549.1.1.1";

    /// <summary>
    /// Runs once when the module loads, so the mapping is in place before the first RSA.Create
    /// call.
    /// </summary>
    [ModuleInitializer]
    internal static void Initialize() => CryptoConfig.AddAlgorithm(typeof(SizedRsa), "RSA", "System.Security.Cryptography.RSA");

    // net48 takes the DPI mode from the application manifest: the call cannot change it.
    extension(Application)
    {
        public static bool SetHighDpiMode(HighDpiMode mode) => false;
    }

    extension(Path)
    {
        // With '/' as separator only a leading '/' qualifies. Otherwise it needs a colon and
        // separator after the first character, or two leading separators. For example "C:\x" and
        // "\\srv\share" give true, while "C:x" and "\x" give false.
        public static bool IsPathFullyQualified(string path) => Path.DirectorySeparatorChar == '/'
            ? path.StartsWith("/", StringComparison.Ordinal)
            : path.Length >= 3 && path[1] == ':' && path[2] is '\\' or '/' || path.Length >= 2 && path[0] is '\\' or '/' && path[1] is '\\' or '/';
    }

    // net48's folder dialog has no title of its own: the description is all it shows.
    extension(FolderBrowserDialog dialog)
    {
        // Reads always give true and a set is dropped, so code that sets it builds and runs
        // unchanged.
        public bool UseDescriptionForTitle { get => true; set { } }
    }

    extension(nint)
    {
        public static nint Zero => IntPtr.Zero;
    }

    extension(string value)
    {
        // Copies the text between matches and appends newValue at each; a null newValue appends
        // nothing. The search resumes after each match, so matches never overlap: "aAa" with "a" →
        // "x" under OrdinalIgnoreCase gives "xxx".
        public string Replace(string oldValue, string? newValue, StringComparison comparison)
        {
            var result = new System.Text.StringBuilder();
            var start = 0;
            for (var index = value.IndexOf(oldValue, comparison); index >= 0; index = value.IndexOf(oldValue, start, comparison))
            {
                result.Append(value, start, index - start).Append(newValue);
                start = index + oldValue.Length;
            }
            // The tail after the last match, or the whole string when nothing matched.
            return result.Append(value, start, value.Length - start).ToString();
        }
    }

    extension(RSA rsa)
    {
        // Reads one DER value from the start of source, so bytes after it stay unread and
        // bytesRead counts only that value. It checks the algorithm identifier, then reads modulus
        // and exponent from the RSAPublicKey sequence inside the bit string.
        public void ImportSubjectPublicKeyInfo(byte[] source, out int bytesRead)
        {
            var encoded = new AsnReader(source, AsnEncodingRules.DER).ReadEncodedValue();
            var info = new AsnReader(encoded, AsnEncodingRules.DER).ReadSequence();
            if (info.ReadSequence().ReadObjectIdentifier() != RsaEncryption) throw new CryptographicException("invalid_public_key");
            var key = new AsnReader(info.ReadBitString(out _), AsnEncodingRules.DER).ReadSequence();
            // A DER integer whose top bit is set gets a leading zero byte, so a 2048-bit modulus
            // arrives as 257 bytes. RSAParameters wants the bare 256, so one leading zero is
            // dropped.
            static byte[] Unsigned(ReadOnlyMemory<byte> value) => (value.Span[0] == 0 ? value.Slice(1) : value).ToArray();
            rsa.ImportParameters(new RSAParameters { Modulus = Unsigned(key.ReadIntegerBytes()), Exponent = Unsigned(key.ReadIntegerBytes()) });
            bytesRead = encoded.Length;
        }

        // Builds SEQUENCE { SEQUENCE { rsaEncryption, NULL }, BIT STRING { SEQUENCE { modulus,
        // exponent } } } from the public parameters only.
        public byte[] ExportSubjectPublicKeyInfo()
        {
            var parameters = rsa.ExportParameters(false);
            var key = new AsnWriter(AsnEncodingRules.DER);
            using (key.PushSequence())
            {
                // WriteIntegerUnsigned adds the leading zero that Unsigned strips on import, so
                // the two round-trip.
                key.WriteIntegerUnsigned(parameters.Modulus);
                key.WriteIntegerUnsigned(parameters.Exponent);
            }
            var writer = new AsnWriter(AsnEncodingRules.DER);
            using (writer.PushSequence())
            {
                using (writer.PushSequence())
                {
                    writer.WriteObjectIdentifier(RsaEncryption);
                    writer.WriteNull();
                }
                writer.WriteBitString(key.Encode());
            }
            return writer.Encode();
        }
    }
}

// Mono's RSA.Create(int) keeps its 1024-bit key whatever size is asked for: this RSA makes the key it is asked for.
public sealed class SizedRsa : RSA
{
    private RSACryptoServiceProvider inner = new();
    /// <summary>
    /// Setting the size replaces the provider with a new one of that size, so any key imported
    /// before is gone. Set KeySize before importing.
    /// </summary>
    public override int KeySize { get => inner.KeySize; set { inner.Dispose(); inner = new RSACryptoServiceProvider(value); } }
    public override KeySizes[] LegalKeySizes => inner.LegalKeySizes;
    public override RSAParameters ExportParameters(bool includePrivateParameters) => inner.ExportParameters(includePrivateParameters);
    public override void ImportParameters(RSAParameters parameters) => inner.ImportParameters(parameters);
    public override byte[] SignHash(byte[] hash, HashAlgorithmName name, RSASignaturePadding padding) => inner.SignHash(hash, name, padding);
    public override bool VerifyHash(byte[] hash, byte[] signature, HashAlgorithmName name, RSASignaturePadding padding) => inner.VerifyHash(hash, signature, name, padding);

    /// <summary>
    /// Finds the hash through its algorithm name, e.g. "SHA256" for HashAlgorithmName.SHA256.
    /// </summary>
    protected override byte[] HashData(byte[] data, int offset, int count, HashAlgorithmName name)
    {
        using var hash = HashAlgorithm.Create(name.Name);
        return hash.ComputeHash(data, offset, count);
    }

    protected override byte[] HashData(Stream data, HashAlgorithmName name)
    {
        using var hash = HashAlgorithm.Create(name.Name);
        return hash.ComputeHash(data);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) inner.Dispose();
        base.Dispose(disposing);
    }
}

namespace Mustamsakati
{
    // Mono 6.8's shell execute finds xdg-open for a link or file but never starts it: this starts it.
    internal static class Process
    {
        /// <summary>
        /// Only shell launches on Unix are rerouted: xdg-open gets the file name in double quotes
        /// as its one argument and keeps the working directory, while other settings of info are
        /// not passed on. Every other case goes to the framework unchanged.
        /// </summary>
        internal static System.Diagnostics.Process? Start(System.Diagnostics.ProcessStartInfo info) =>
            info.UseShellExecute && Environment.OSVersion.Platform == PlatformID.Unix
                ? System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("xdg-open", "\"" + info.FileName + "\"") { UseShellExecute = false, WorkingDirectory = info.WorkingDirectory })
                : System.Diagnostics.Process.Start(info);
    }
}
