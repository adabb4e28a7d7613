/*
 * Holds session credentials and ad display settings as a data contract. The DataMember names fix
 * the serialized keys in camel case, so renaming a property leaves the serialized form unchanged.
 * The sealed class implements an interface with the same six properties, letting other code depend
 * on the interface instead.
 */
using Windows.Foundation.Metadata;
using System.Runtime.Serialization;

namespace DaltaNia.Models
{
    [MarshalingBehavior(MarshalingType.Agile)]
    [Threading(ThreadingModel.Both)]
    [Version(16777216u)]
    [Activatable(16777216u)]
    [DataContract]
    public sealed class AccessToken2 : IAccessTokenClass
    {
        public AccessToken2() { }

        [DataMember(Name = "token")]
        public string Token { get; set; }

        [DataMember(Name = "refreshToken")]
        public string RefreshToken { get; set; }

        [DataMember(Name = "sessionId")]
        public string SessionId { get; set; }

        [DataMember(Name = "region")]
        public string Region { get; set; }

        /// <summary>
        /// Stays false when the key is missing from the data, because the constructor sets nothing.
        /// </summary>
        [DataMember(Name = "adClosable")]
        public bool AdClosable { get; set; }

        /// <summary>
        /// Ad rotation interval in seconds.
        /// </summary>
        [DataMember(Name = "adRotationInterval")]
        public int AdRotationInterval { get; set; }
    }

    public interface IAccessTokenClass
    {
        string Token { get; set; }
        string RefreshToken { get; set; }
        string SessionId { get; set; }
        string Region { get; set; }
        bool AdClosable { get; set; }
        int AdRotationInterval { get; set; }
    }
}
