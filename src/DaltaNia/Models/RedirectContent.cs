/*
 * Where an ad leads: a target string, a webpage string and a WindowsStoreApp, each null when its
 * key is absent.
 */
using System.Runtime.Serialization;

namespace DaltaNia.Models
{
    [DataContract]
    public sealed class RedirectContent
    {
        [DataMember(Name = "target")]
        public string Target { get; set; }

        [DataMember(Name = "webpage")]
        public string Webpage { get; set; }

        [DataMember(Name = "windowsApp")]
        public WindowsStoreApp WindowsApp { get; set; }
    }
}
