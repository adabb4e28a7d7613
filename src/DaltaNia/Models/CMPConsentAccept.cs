/*
 * Data contracts for a consent-accept message: a status string plus a nested object of four
 * permission flags. The JSON keys come from the DataMember names, not from the property names.
 */
using System.Runtime.Serialization;

namespace DaltaNia.Models
{
    [DataContract]
    class CMPConsentAccept
    {
        [DataMember(Name = "consentStatus")]
        public string ConsentStatus { get; set; }

        /// <summary>
        /// Serialized as a nested object under "consentPermissions".
        /// </summary>
        [DataMember(Name = "consentPermissions")]
        public ConsentPermissions ConsentPermissions { get; set; }
    }

    [DataContract]
    class ConsentPermissions
    {
        [DataMember(Name = "necessary")]
        public bool Necessary { get; set; }
        [DataMember(Name = "preferences")]
        public bool Preferences { get; set; }
        [DataMember(Name = "statistics")]
        public bool Statistics { get; set; }
        [DataMember(Name = "marketing")]
        public bool Marketing { get; set; }
    }
}
