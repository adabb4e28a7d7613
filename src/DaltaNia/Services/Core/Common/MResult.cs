/*
 * Data-contract shapes for service responses that carry a "success" flag and, in the generic form,
 * a typed "data" payload.
 */
using System.Runtime.Serialization;

namespace DaltaNia.Services.Core.Common
{
    [DataContract]
    internal class MResultBase
    {
        [DataMember(Name = "success")]
        public bool Success { get; set; }
    }

    [DataContract]
    internal class MResult<T> : MResultBase where T : new()
    {
        [DataMember(Name = "data")]
        public T Data { get; set; }
    }
}
