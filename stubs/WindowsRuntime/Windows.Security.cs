// Stand-in for the Windows Runtime namespaces Windows.Security.Cryptography,
// Windows.Security.Cryptography.Core and Windows.Security.ExchangeActiveSyncProvisioning.
// The cryptography is done by System.Security.Cryptography; the device information is read
// from this machine (/etc/machine-id and /sys/class/dmi/id where present).
using System;
using System.IO;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Security.Cryptography;
using System.Text;
using Windows.Storage.Streams;

namespace Windows.Security.Cryptography
{
    public enum BinaryStringEncoding
    {
        Utf8 = 0,
        Utf16LE = 1,
        Utf16BE = 2,
    }

    public static class CryptographicBuffer
    {
        public static IBuffer DecodeFromBase64String(string value)
        {
            return Convert.FromBase64String(value).AsBuffer();
        }

        public static string EncodeToBase64String(IBuffer buffer)
        {
            return Convert.ToBase64String(buffer.ToArray());
        }

        public static IBuffer ConvertStringToBinary(string value, BinaryStringEncoding encoding)
        {
            Encoding textEncoding = encoding switch
            {
                BinaryStringEncoding.Utf16LE => Encoding.Unicode,
                BinaryStringEncoding.Utf16BE => Encoding.BigEndianUnicode,
                _ => Encoding.UTF8,
            };
            return textEncoding.GetBytes(value).AsBuffer();
        }

        /// <summary>The bytes as lowercase hexadecimal digits.</summary>
        public static string EncodeToHexString(IBuffer buffer)
        {
            return Convert.ToHexStringLower(buffer.ToArray());
        }
    }
}

namespace Windows.Security.Cryptography.Core
{
    public static class AsymmetricAlgorithmNames
    {
        public static string EcdsaSha256 => "ECDSA_SHA256";
    }

    public static class MacAlgorithmNames
    {
        public static string HmacSha256 => "HMAC_SHA256";
    }

    public static class HashAlgorithmNames
    {
        public static string Sha1 => "SHA1";
    }

    /// <summary>A key: an ECDSA P-256 key pair or an HMAC-SHA256 secret.</summary>
    public sealed class CryptographicKey
    {
        internal CryptographicKey(ECDsa ecdsa) => Ecdsa = ecdsa;

        internal CryptographicKey(byte[] macSecret) => MacSecret = macSecret;

        internal ECDsa Ecdsa { get; }

        internal byte[] MacSecret { get; }
    }

    public sealed class AsymmetricKeyAlgorithmProvider
    {
        private AsymmetricKeyAlgorithmProvider()
        {
        }

        public static AsymmetricKeyAlgorithmProvider OpenAlgorithm(string algorithm)
        {
            // Only ECDSA_SHA256 is accepted here; other names that Windows opens, such as RSA or
            // other ECDSA curves, throw NotSupportedException.
            if (algorithm != AsymmetricAlgorithmNames.EcdsaSha256)
                throw new NotSupportedException("Unsupported algorithm: " + algorithm);
            return new AsymmetricKeyAlgorithmProvider();
        }

        /// <summary>Imports an EC P-256 private key in PKCS#8 form.</summary>
        public CryptographicKey ImportKeyPair(IBuffer keyBlob)
        {
            var ecdsa = ECDsa.Create();
            ecdsa.ImportPkcs8PrivateKey(keyBlob.ToArray(), out _);
            if (ecdsa.KeySize != 256)
                throw new ArgumentException("The key is not a P-256 key.", nameof(keyBlob));
            return new CryptographicKey(ecdsa);
        }
    }

    public sealed class MacAlgorithmProvider
    {
        private MacAlgorithmProvider()
        {
        }

        public static MacAlgorithmProvider OpenAlgorithm(string algorithm)
        {
            if (algorithm != MacAlgorithmNames.HmacSha256)
                throw new NotSupportedException("Unsupported algorithm: " + algorithm);
            return new MacAlgorithmProvider();
        }

        public CryptographicKey CreateKey(IBuffer keyMaterial)
        {
            return new CryptographicKey(keyMaterial.ToArray());
        }
    }

    public sealed class HashAlgorithmProvider
    {
        private HashAlgorithmProvider()
        {
        }

        public static HashAlgorithmProvider OpenAlgorithm(string algorithm)
        {
            // Only SHA1 is accepted here; other hash names that Windows opens, such as SHA256,
            // throw NotSupportedException.
            if (algorithm != HashAlgorithmNames.Sha1)
                throw new NotSupportedException("Unsupported algorithm: " + algorithm);
            return new HashAlgorithmProvider();
        }

        public IBuffer HashData(IBuffer data)
        {
            return SHA1.HashData(data.ToArray()).AsBuffer();
        }
    }

    public static class CryptographicEngine
    {
        /// <summary>
        /// An ECDSA key signs the SHA-256 hash of the data, giving r||s (IEEE P1363) as Windows does;
        /// a MAC key gives the HMAC-SHA256 of the data.
        /// </summary>
        public static IBuffer Sign(CryptographicKey key, IBuffer data)
        {
            if (key.Ecdsa != null)
                return key.Ecdsa.SignData(data.ToArray(), HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation).AsBuffer();
            return HMACSHA256.HashData(key.MacSecret, data.ToArray()).AsBuffer();
        }
    }
}

namespace Windows.Security.ExchangeActiveSyncProvisioning
{
    /// <summary>This machine's identity and firmware description; a string is empty when the machine does not tell.</summary>
    public sealed class EasClientDeviceInformation
    {
        public EasClientDeviceInformation()
        {
            Id = MachineGuid();
            SystemManufacturer = Dmi("sys_vendor");
            SystemProductName = Dmi("product_name");
            SystemFirmwareVersion = Dmi("bios_version");
            SystemHardwareVersion = Dmi("product_version");
            SystemSku = Dmi("product_sku");
        }

        public Guid Id { get; }
        public string SystemManufacturer { get; }
        public string SystemProductName { get; }
        public string SystemFirmwareVersion { get; }
        public string SystemHardwareVersion { get; }
        public string SystemSku { get; }

        /// <summary>The text of /etc/machine-id, or "" when it cannot be read.</summary>
        internal static string MachineId() => ReadTrimmed("/etc/machine-id");

        private static Guid MachineGuid()
        {
            // Id is Guid.Empty here whenever /etc/machine-id is missing or is not 32 hexadecimal
            // digits, where Windows gives an id for the device.
            return Guid.TryParseExact(MachineId(), "N", out Guid guid) ? guid : Guid.Empty;
        }

        private static string Dmi(string name) => ReadTrimmed(Path.Combine("/sys/class/dmi/id", name));

        private static string ReadTrimmed(string path)
        {
            try
            {
                return File.ReadAllText(path).Trim();
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                return string.Empty;
            }
        }
    }
}
