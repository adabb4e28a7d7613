// Stand-in for the Windows Runtime namespaces Windows.ApplicationModel, Windows.ApplicationModel.Store,
// Windows.ApplicationModel.Resources, Windows.ApplicationModel.DataTransfer, Windows.Globalization,
// Windows.Services.Store and Windows.Data.Json. The app's package is its entry assembly; its string
// resources are the .resw files beside it; the Store answers "no purchase, no campaign".
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Threading.Tasks;
using System.Xml.Linq;
using Windows.Foundation;

namespace Windows.ApplicationModel
{
    /// <summary>The app's package: here, the program's entry assembly.</summary>
    public sealed class Package
    {
        private static readonly Lazy<Package> _current = new Lazy<Package>(() => new Package());

        private Package()
        {
            AssemblyName entry = Assembly.GetEntryAssembly()?.GetName();
            Id = new PackageId(entry?.Name ?? string.Empty, entry?.Version ?? new Version(0, 0));
        }

        public static Package Current => _current.Value;

        public PackageId Id { get; }
    }

    public sealed class PackageId
    {
        internal PackageId(string name, Version version)
        {
            Name = name;
            Version = new PackageVersion
            {
                Major = Part(version.Major),
                Minor = Part(version.Minor),
                Build = Part(version.Build),
                Revision = Part(version.Revision),
            };
        }

        public string Name { get; }

        public PackageVersion Version { get; }

        private static ushort Part(int value) => value < 0 ? (ushort)0 : (ushort)value;
    }

    public struct PackageVersion
    {
        public ushort Major;
        public ushort Minor;
        public ushort Build;
        public ushort Revision;
    }
}

namespace Windows.ApplicationModel.Store
{
    public static class CurrentApp
    {
        /// <summary>The app's Store page address, made from its package name (the app has no Store id).</summary>
        public static Uri LinkUri => new Uri("https://www.microsoft.com/store/apps/" + Uri.EscapeDataString(Package.Current.Id.Name));

        /// <summary>Empty: the app was not acquired through a campaign.</summary>
        public static IAsyncOperation<string> GetAppPurchaseCampaignIdAsync()
        {
            return Task.FromResult(string.Empty).AsAsyncOperation();
        }
    }
}

namespace Windows.ApplicationModel.Resources
{
    /// <summary>
    /// The strings of one resource file. The name "Lib/File" stands for the file
    /// Lib/Strings/&lt;language&gt;/File.resw under the app's folder, in en-US when that exists,
    /// else in the first language folder there.
    /// </summary>
    public sealed class ResourceLoader
    {
        private readonly Dictionary<string, string> _strings;

        private ResourceLoader(Dictionary<string, string> strings) => _strings = strings;

        public static ResourceLoader GetForViewIndependentUse(string name)
        {
            int slash = name.LastIndexOf('/');
            string library = slash < 0 ? string.Empty : name.Substring(0, slash);
            string fileName = name.Substring(slash + 1) + ".resw";
            string strings = Path.Combine(AppContext.BaseDirectory, library, "Strings");

            string file = null;
            if (Directory.Exists(strings))
            {
                file = new[] { Path.Combine(strings, "en-US", fileName) }
                    .Concat(Directory.GetDirectories(strings).OrderBy(d => d, StringComparer.Ordinal).Select(d => Path.Combine(d, fileName)))
                    .FirstOrDefault(File.Exists);
            }
            if (file == null)
                throw new FileNotFoundException("ResourceMap Not Found: " + name, Path.Combine(strings, "*", fileName));

            var entries = new Dictionary<string, string>();
            foreach (XElement data in XDocument.Load(file).Root.Elements("data"))
            {
                string key = (string)data.Attribute("name");
                if (key != null)
                    entries[key] = (string)data.Element("value") ?? string.Empty;
            }
            return new ResourceLoader(entries);
        }

        /// <summary>The string of this key ("Name.Property" may be asked for as "Name/Property"); empty when there is none.</summary>
        public string GetString(string resource)
        {
            if (_strings.TryGetValue(resource, out string value) || _strings.TryGetValue(resource.Replace('/', '.'), out value))
                return value;
            return string.Empty;
        }
    }
}

namespace Windows.ApplicationModel.DataTransfer
{
    public sealed class DataPackage
    {
    }
}

namespace Windows.Globalization
{
    public static class ApplicationLanguages
    {
        public static string PrimaryLanguageOverride { get; set; } = string.Empty;
    }
}

namespace Windows.Services.Store
{
    /// <summary>The Store as this app sees it: nothing purchased, no campaign.</summary>
    public sealed class StoreContext
    {
        private StoreContext()
        {
        }

        public static StoreContext GetDefault() => new StoreContext();

        /// <summary>A result without a product: the app is not published in the Store.</summary>
        public IAsyncOperation<StoreProductResult> GetStoreProductForCurrentAppAsync()
        {
            return Task.FromResult(new StoreProductResult(null)).AsAsyncOperation();
        }

        /// <summary>A licence without extended data: "{}".</summary>
        public IAsyncOperation<StoreAppLicense> GetAppLicenseAsync()
        {
            return Task.FromResult(new StoreAppLicense("{}")).AsAsyncOperation();
        }
    }

    public sealed class StoreProductResult
    {
        internal StoreProductResult(StoreProduct product) => Product = product;

        public StoreProduct Product { get; }
    }

    public sealed class StoreProduct
    {
        internal StoreProduct(IReadOnlyList<StoreSku> skus) => Skus = skus;

        public IReadOnlyList<StoreSku> Skus { get; }
    }

    public sealed class StoreSku
    {
        internal StoreSku(bool isInUserCollection, StoreCollectionData collectionData)
        {
            IsInUserCollection = isInUserCollection;
            CollectionData = collectionData;
        }

        public bool IsInUserCollection { get; }

        public StoreCollectionData CollectionData { get; }
    }

    public sealed class StoreCollectionData
    {
        internal StoreCollectionData(string campaignId) => CampaignId = campaignId;

        public string CampaignId { get; }
    }

    public sealed class StoreAppLicense
    {
        internal StoreAppLicense(string extendedJsonData) => ExtendedJsonData = extendedJsonData;

        public string ExtendedJsonData { get; }
    }
}

namespace Windows.Data.Json
{
    public interface IJsonValue
    {
        /// <summary>The value as a string; fails when it is not a JSON string.</summary>
        string GetString();
    }

    /// <summary>A JSON object, read by System.Text.Json.</summary>
    public sealed class JsonObject : IJsonValue
    {
        private readonly Dictionary<string, IJsonValue> _members = new Dictionary<string, IJsonValue>();

        private JsonObject(JsonElement element)
        {
            foreach (JsonProperty property in element.EnumerateObject())
                _members[property.Name] = ValueOf(property.Value);
        }

        public static JsonObject Parse(string input)
        {
            using (JsonDocument document = JsonDocument.Parse(input))
            {
                if (document.RootElement.ValueKind != JsonValueKind.Object)
                    throw new FormatException("The JSON text is not an object.");
                return new JsonObject(document.RootElement);
            }
        }

        /// <summary>The member of this name; fails with KeyNotFoundException when there is none.</summary>
        public IJsonValue this[string key] => _members[key];

        public bool ContainsKey(string key) => _members.ContainsKey(key);

        public string GetString() => throw new InvalidOperationException("The JSON value is an object, not a string.");

        private static IJsonValue ValueOf(JsonElement element)
        {
            return element.ValueKind == JsonValueKind.Object ? new JsonObject(element) : new JsonElementValue(element.Clone());
        }
    }

    /// <summary>A JSON value other than an object.</summary>
    internal sealed class JsonElementValue : IJsonValue
    {
        private readonly JsonElement _element;

        public JsonElementValue(JsonElement element) => _element = element;

        public string GetString()
        {
            if (_element.ValueKind != JsonValueKind.String)
                throw new InvalidOperationException("The JSON value is not a string: " + _element.ValueKind);
            return _element.GetString();
        }
    }
}
