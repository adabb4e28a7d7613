/*
 * Provides the shared base for HTTP transports: a factory picks a concrete subclass, callers fill
 * the request fields (method, path or URL, parameters, sender), then call RequestAsync, which
 * stamps start and end times around the subclass's OnRequestAsync. Subclasses send the request and
 * pass the outcome to EndRequest, which turns an empty body or a parse failure into an error
 * result, lets the owning service parse the body, and reports the result to the sender. Static
 * AppId and SecretKey are shared by every instance. Signing helpers produce an ECDSA signature in
 * DER form and two HMAC-SHA256 hex digests, each returning "_" on any failure.
 */
using DaltaNia.Services.Core.Common;
using DaltaNia.Services.Core.Transport;
using DaltaNia.Utilities;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using System.Threading.Tasks;
using Windows.Security.Cryptography;
using Windows.Security.Cryptography.Core;

namespace DaltaNia.Services.Core.Transport
{
    internal abstract class MTransport
    {
        /// <summary>
        /// Backing field for Sender, kept separate so the setter can also update DomainName.
        /// </summary>
        private AsyncObject _sender;

        protected MTransport(MService service)
        {
            Service = service;
        }

        /// <summary>
        /// Returns null for any type value other than Normal or Multipart, such as an out-of-range
        /// cast integer, so callers passing computed values must check the result.
        /// </summary>
        public static MTransport Create(MService service, MTransportType type = MTransportType.Normal)
        {
            if (service == null)
            {
                throw new ArgumentNullException("service");
            }

            switch (type)
            {
                case MTransportType.Normal:
                    return new NormalTransport(service);
                case MTransportType.Multipart:
                    return new MultipartTransport(service);
            }

            return null;
        }

        /// <summary>
        /// Decodes the Base64 secret, imports it as an ECDSA key pair, signs the UTF-8 bytes of
        /// content with SHA-256, and returns the DER signature in Base64; any failure in decoding,
        /// import or signing yields "_" instead of an exception.
        /// </summary>
        internal static string Sign(string secretKey, string content)
        {
            try
            {
                var secretBuffer = CryptographicBuffer.DecodeFromBase64String(secretKey);
                var provider = AsymmetricKeyAlgorithmProvider.OpenAlgorithm(AsymmetricAlgorithmNames.EcdsaSha256);
                var key = provider.ImportKeyPair(secretBuffer);
                var contentBuffer = CryptographicBuffer.ConvertStringToBinary(content, BinaryStringEncoding.Utf8);
                var signature = CryptographicEngine.Sign(key, contentBuffer);
                // The signature buffer holds r then s back to back; EcdsaRawToDer re-encodes it as
                // a DER SEQUENCE of two INTEGERs.
                return Convert.ToBase64String(EcdsaRawToDer(signature.ToArray()));
            }
            catch
            {
                return "_";
            }
        }

        /// <summary>
        /// Splits raw in half, so a 64-byte input gives 32-byte r and s. Worked: if both halves
        /// start with a byte of 0x80 or more, each becomes a 33-byte padded integer, 35 bytes with
        /// tag and length, so the content is 70 bytes and the result 72.
        /// </summary>
        private static byte[] EcdsaRawToDer(byte[] raw)
        {
            // ES256: 32바이트 r + 32바이트 s
            int half = raw.Length / 2;
            byte[] r = new byte[half];
            byte[] s = new byte[half];
            Array.Copy(raw, 0, r, 0, half);
            Array.Copy(raw, half, s, 0, half);

            // Leading zero 제거 (DER 규칙: 최상위 비트가 0이 아닌 정수만 허용)
            r = TrimLeadingZero(r);
            s = TrimLeadingZero(s);

            // DER encoding
            byte[] rEncoded = EncodeDerInteger(r);
            byte[] sEncoded = EncodeDerInteger(s);

            byte[] sequenceContent = new byte[rEncoded.Length + sEncoded.Length];
            Buffer.BlockCopy(rEncoded, 0, sequenceContent, 0, rEncoded.Length);
            Buffer.BlockCopy(sEncoded, 0, sequenceContent, rEncoded.Length, sEncoded.Length);

            return EncodeDerSequence(sequenceContent);
        }

        /// <summary>
        /// Prepends 0x00 when the top bit is set so the value is not read as negative, then writes
        /// tag 0x02 and a one-byte length; a single length byte only fits values under 128 bytes,
        /// which holds for 32-byte halves.
        /// </summary>
        private static byte[] EncodeDerInteger(byte[] value)
        {
            // 첫 바이트가 높은 비트면 0 패딩 추가
            if ((value[0] & 0x80) != 0)
            {
                var padded = new byte[value.Length + 1];
                Buffer.BlockCopy(value, 0, padded, 1, value.Length);
                value = padded;
            }

            var result = new byte[value.Length + 2];
            result[0] = 0x02; // INTEGER
            result[1] = (byte)value.Length;
            Buffer.BlockCopy(value, 0, result, 2, value.Length);

            return result;
        }

        /// <summary>
        /// Wraps content in tag 0x30 with a one-byte length; for ES256 the content is at most 70
        /// bytes, within the short-form limit of 127.
        /// </summary>
        private static byte[] EncodeDerSequence(byte[] value)
        {
            var result = new byte[value.Length + 2];
            result[0] = 0x30; // SEQUENCE
            result[1] = (byte)value.Length;
            Buffer.BlockCopy(value, 0, result, 2, value.Length);
            return result;
        }

        /// <summary>
        /// Skips leading zero bytes but stops before the last byte, so an all-zero input keeps one
        /// 0x00 and the integer still has content. Returns the same array when nothing is stripped.
        /// </summary>
        private static byte[] TrimLeadingZero(byte[] data)
        {
            int i = 0;
            while (i < data.Length - 1 && data[i] == 0)
                i++;

            if (i == 0)
                return data;

            var trimmed = new byte[data.Length - i];
            Buffer.BlockCopy(data, i, trimmed, 0, trimmed.Length);
            return trimmed;
        }

        /// <summary>
        /// Static, so one value is shared across all transports; MultipartTransport sends AppId as
        /// the appkey header and Sign() uses SecretKey.
        /// </summary>
        public static string AppId { get; set; }

        public static string SecretKey { get; set; }

        /// <summary>
        /// Query-string parameters; MultipartTransport appends them escaped to the URL.
        /// </summary>
        public Dictionary<string, string> Parameters { get; } = new Dictionary<string, string>();

        public Dictionary<string, string> ContentParameters { get; } = new Dictionary<string, string>();

        /// <summary>
        /// Form parts for MultipartTransport, which sends only StringParameter and StreamParameter
        /// entries.
        /// </summary>
        public List<MultipartParameter> MultipartParameters { get; } = new List<MultipartParameter>();

        public string DomainName { get; set; }

        public bool IsSecurityRequired { get; set; }

        public bool EnableLog { get; set; } = true;

        /// <summary>
        /// Only subclasses can read it; setting a sender with a non-empty Host also overwrites
        /// DomainName, so a different DomainName must be set after Sender.
        /// </summary>
        public AsyncObject Sender
        {
            protected get { return _sender; }

            set
            {
                _sender = value;

                if (!string.IsNullOrEmpty(value?.Host))
                    DomainName = value.Host;
            }
        }

        /// <summary>
        /// Set in UTC by RequestAsync around the subclass call; EndTime is assigned only after the
        /// request completes, so it keeps its earlier value if the request throws.
        /// </summary>
        public DateTimeOffset StartTime { get; private set; }

        public DateTimeOffset EndTime { get; private set; }

        public string Method { protected get; set; }

        public string Path { protected get; set; }

        public string BaseUrl { get; set; }

        public string Url { protected get; set; }

        public string ParseCommand { get; set; }

        public string JsonContent { get; set; }

        public object Tag { get; set; }

        public MService Service { get; protected set; }

        public int ApiPort { get; set; }

        public virtual void BuildBaseUrl()
        {
            if (!string.IsNullOrEmpty(BaseUrl))
                return;

            if (!string.IsNullOrEmpty(Url))
            {
                var index = this.Url.IndexOf("?", StringComparison.Ordinal);
                BaseUrl = index > 0 ? Url.Substring(0, index) : Url;
            }
            else
            {
                var baseUrl = new StringBuilder();
                baseUrl.Append(IsSecurityRequired ? "https://" : "http://");
                baseUrl.Append(DomainName);
                baseUrl.Append("/").Append(Path);
                BaseUrl = baseUrl.ToString();
            }
        }

        /// <summary>
        /// Signs the device id from DeviceInfo.Info with the shared SecretKey; returns "_" if
        /// SecretKey cannot be decoded or imported.
        /// </summary>
        public virtual string Sign()
        {
            return Sign(SecretKey, DeviceInfo.Info.DeviceId);
        }

        /// <summary>
        /// HMAC-SHA256 keyed by the UTF-8 bytes of secret over the UTF-8 bytes of content, returned
        /// as 64 hex characters; "_" on any failure.
        /// </summary>
        public virtual string AfSign(string secret, string content)
        {
            string fingerprintAF = "";
            try
            {
                var message = CryptographicBuffer.ConvertStringToBinary(content, BinaryStringEncoding.Utf8);
                var privateFingerprintPartBuffer = CryptographicBuffer.ConvertStringToBinary(secret, BinaryStringEncoding.Utf8);

                var privateFingerprintPartSig = CryptographicEngine.Sign(MacAlgorithmProvider.OpenAlgorithm(MacAlgorithmNames.HmacSha256).CreateKey(privateFingerprintPartBuffer), message);
                // 5. Get the hex value of the mac
                fingerprintAF = CryptographicBuffer.EncodeToHexString(privateFingerprintPartSig);                
            }
            catch 
            {
                fingerprintAF = "_";
            }

            return fingerprintAF;
        }

        /// <summary>
        /// Hashes content with SHA-1 to 40 hex characters, appends them to secret, and computes
        /// HMAC-SHA256 of that string keyed by apiKey, returned as hex; "_" on any failure.
        /// </summary>
        public virtual string KochavaChecksum(string apiKey, string secret, string content)
        {
            string checksum = "";
            try
            {
                var message = CryptographicBuffer.ConvertStringToBinary(content, BinaryStringEncoding.Utf8);

                // 3. Create SHA1 Hash of message
                string sha1Hash = CryptographicBuffer.EncodeToHexString(HashAlgorithmProvider.OpenAlgorithm(HashAlgorithmNames.Sha1).HashData(message));

                var privateFingerprintPartBuffer = CryptographicBuffer.ConvertStringToBinary((secret + sha1Hash), BinaryStringEncoding.Utf8);

                var apiKeyBuffer = CryptographicBuffer.ConvertStringToBinary(apiKey, BinaryStringEncoding.Utf8);

                var privateFingerprintPartSig = CryptographicEngine.Sign(MacAlgorithmProvider.OpenAlgorithm(MacAlgorithmNames.HmacSha256).CreateKey(apiKeyBuffer), privateFingerprintPartBuffer);
                // 5. Get the hex value of the mac
                checksum = CryptographicBuffer.EncodeToHexString(privateFingerprintPartSig);
            }
            catch 
            {
                checksum = "_";
            }

            return checksum;
        }

        /// <summary>
        /// Both overloads record StartTime, mark the sender as processing, await the matching
        /// OnRequestAsync, then record EndTime; reporting completion to the sender is left to
        /// EndRequest inside the subclass.
        /// </summary>
        public async Task<ProcessResult> RequestAsync()
        {
            StartTime = DateTimeOffset.UtcNow;

            if (Sender != null)
                Sender.ProcessState = AsyncProcessState.Processing;
            
            // ConfigureAwait(false) lets the rest, including setting EndTime, run off the caller's
            // context, so callers must not assume they resume on a UI thread.
            var result = await OnRequestAsync().ConfigureAwait(false);
            EndTime = DateTimeOffset.UtcNow;
            return result;
        }

        public async Task<ProcessResult> RequestAsync(Dictionary<string, string> data)
        {
            StartTime = DateTimeOffset.UtcNow;

            if (Sender != null)
                Sender.ProcessState = AsyncProcessState.Processing;

            var result = await OnRequestAsync(data).ConfigureAwait(false);
            EndTime = DateTimeOffset.UtcNow;
            return result;
        }

        /// <summary>
        /// Subclasses override the overload they support; MultipartTransport overrides only this
        /// parameterless one.
        /// </summary>
        protected virtual Task<ProcessResult> OnRequestAsync()
        {
            return null;
        }

        protected virtual Task<ProcessResult> OnRequestAsync(Dictionary<string, string> data)
        {
            return null;
        }

        /// <summary>
        /// Matches case-insensitively through ToUpper; any other verb, e.g. "PATCH", falls back to
        /// GET.
        /// </summary>
        protected Windows.Web.Http.HttpMethod GetHttpMethod(string method)
        {
            switch (method.ToUpper())
            {
                case "GET":
                    return Windows.Web.Http.HttpMethod.Get;
                case "POST":
                    return Windows.Web.Http.HttpMethod.Post;
                case "PUT":
                    return Windows.Web.Http.HttpMethod.Put;
                case "DELETE":
                    return Windows.Web.Http.HttpMethod.Delete;
            }
            
            return Windows.Web.Http.HttpMethod.Get;
        }

        /// <summary>
        /// Order matters: an empty string body becomes error 4104 first, so Service.ProcessResult
        /// only runs when no result exists yet. A null target is not a string and passes through to
        /// the service.
        /// </summary>
        protected void EndRequest(ref ProcessResult result, object target)
        {
            // 데이터를 받아오긴 했지만 비어 있는 경우
            var str = target as string;
            if (str != null && string.IsNullOrEmpty(str))
                result = ErrorHandler.MakeErrorResult(4104);

            try
            {
                // Service.ProcessResult receives result by ref and must assign it; if it leaves it
                // null, the throw below fires.
                if (result == null)
                    Service.ProcessResult(this, ref result, target);
            }
            catch (Exception e)
            {
                // Parse failures become 4105 carrying the exception message and the exception
                // itself.
                result = ErrorHandler.MakeErrorResult(4105);
                result.ErrorMessage = e.Message;
                result.InnerException = e;
            }

            if (result == null)
                throw new InvalidOperationException("Invalid result");

            // Copies the transport's Tag onto the result so the completion event carries it.
            if (Tag != null)
                result.Tag = Tag;

            // Fires the completion on the sender for error results as well; with no sender there
            // is no notification.
            Sender?.OnProcessCompleted(new AsyncEventArgs(result));
        }

        public virtual string GetBuildUrl()
        {
            return string.Empty;
        }

    }
}
