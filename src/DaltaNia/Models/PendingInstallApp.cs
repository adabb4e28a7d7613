/*
 * Data-contract record pairing ad identifiers (resource, material, unit) with a product, its
 * package name and store app, plus language, region, a did value, click and installation times,
 * and an installed flag.
 */
using System;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using ms = System.Runtime.Serialization;

namespace DaltaNia.Models
{
    /// <summary>
    /// With no access modifier the class is internal to its assembly, unlike the public sealed
    /// models beside it; each DataMember name sets the serialized key.
    /// </summary>
    [ms::DataContract]
    class PendingInstallApp
    {
        [ms::DataMember(Name = "id")]
        public String Id { get; set; }
        [ms::DataMember(Name = "appId")]
        public String AppId { get; set; }
        [ms::DataMember(Name = "language")]
        public String Language { get; set; }
        [ms::DataMember(Name = "materialId")]
        public String MaterialId { get; set; }
        [ms::DataMember(Name = "region")]
        public String Region { get; set; }
        [ms::DataMember(Name = "resourceId")]
        public String ResourceId { get; set; }
        [ms::DataMember(Name = "productId")]
        public String ProductId { get; set; }
        [ms::DataMember(Name = "productPackageName")]
        public String ProductPackageName { get; set; }
        [ms::DataMember(Name = "unitId")]
        public String UnitId { get; set; }
        [ms::DataMember(Name = "did")]
        public String DId { get; set; }
        /// <summary>
        /// Both times are plain strings, so their format is whatever the writer produced and
        /// nothing here parses or checks it.
        /// </summary>
        [ms::DataMember(Name = "clickTime")]
        public String ClickTime { get; set; }
        /// <summary>
        /// Installed is a non-nullable Boolean, so a record read without an "installed" key comes
        /// back false.
        /// </summary>
        [ms::DataMember(Name = "installed")]
        public Boolean Installed { get; set; }
        [ms::DataMember(Name = "installationTime")]
        public String InstallationTime { get; set; }
        [ms::DataMember(Name = "windowsStoreApp")]
        public WindowsStoreApp WindowsStoreApp { get; set; }
    }
}
