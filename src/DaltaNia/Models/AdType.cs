/*
 * Two enums list the same nine ad formats in the same order, so their underlying values line up
 * one to one: AdType is public, and AdCategory is internal. A cast between them keeps its meaning
 * only while both orders match.
 */
namespace DaltaNia.Models
{
    using System.Runtime.Serialization;

    public enum AdType
    {
        /// <summary>
        /// None is value 0, the default of any AdType field that is never assigned.
        /// </summary>
        [IgnoreDataMember]
        None,
        [IgnoreDataMember]
        FullScreen,
        [IgnoreDataMember]
        ExistScreen,
        [IgnoreDataMember]
        Banner,
        [IgnoreDataMember]
        Interstitial,
        [IgnoreDataMember]
        Couplet,
        [IgnoreDataMember]
        Reward,
        [IgnoreDataMember]
        Feed,
        [IgnoreDataMember]
        Embeded
    }

    internal enum AdCategory
    {
        [IgnoreDataMember]
        None,
        [IgnoreDataMember]
        FullScreen,
        [IgnoreDataMember]
        ExistScreen,
        [IgnoreDataMember]
        Banner,
        [IgnoreDataMember]
        Interstitial,
        [IgnoreDataMember]
        Couplet,
        [IgnoreDataMember]
        Reward,
        [IgnoreDataMember]
        Feed,
        [IgnoreDataMember]
        Embeded
    }
}
