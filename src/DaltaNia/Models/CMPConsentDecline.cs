/*
 * Data contract for a consent-decline message carrying only consentStatus.
 */
using System.Runtime.Serialization;

namespace DaltaNia.Models
{
    [DataContract]
    class CMPConsentDecline
    {
        [DataMember(Name = "consentStatus")]
        public string ConsentStatus { get; set; }
    }
}
