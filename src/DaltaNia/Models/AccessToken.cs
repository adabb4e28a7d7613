/*
 * Defines a sealed DataContract type with no data members, which ApplicationManager keeps as its
 * shared AccessToken.
 */
namespace DaltaNia.Models
{
    using DaltaNia.Services.Core.Common;
    using System.Runtime.Serialization;
    using Windows.Foundation.Metadata;
    using Windows.Services.Store;
    using Windows.System;

    [DataContract]
    public sealed class AccessToken
    {
        public AccessToken(){}
    }
}
