/*
 * Types for messages passed between JavaScript and the app, plus navigation parameters.
 * MgExchanger takes a method name and a JSON string. It deserializes the string into the type that
 * matches that method and hands the result to the Action registered for it. GenericExchangeMessage
 * keeps its payload as raw JSON, so a handler must parse it a second time. The ad option classes
 * default their sizes to NaN. NavigationParam carries a callback, a completion source and a frame
 * to a page.
 */
using System;
using System.Threading.Tasks;
using DaltaNia.Bridge;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Runtime.Serialization;
using DaltaNia.Models.Core;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Navigation;
using Windows.Foundation;
using Windows.Foundation.Collections;

namespace DaltaNia.Models
{
    /// <summary>
    /// Implements ICommandObjectClass, so handlers can treat any command through its type and
    /// payload strings.
    /// </summary>
    [DataContract]
    public sealed class GenericExchangeMessage : ICommandObjectClass
    {
        [DataMember(Name = "commandType")]
        public string CommandType { get; set; }

        /// <summary>
        /// The command's data: a JSON string.
        /// </summary>
        [DataMember(Name = "payload")]
        public string Payload { get; set; }
    }

    public interface ICommandObjectClass
    {
        string CommandType { get; set; }
        string Payload { get; set; }
    }

    /// <summary>
    /// Declares the same members as IGoogleContentAdSettingOptionsClass; a single Width/Height pair
    /// satisfies both interfaces.
    /// </summary>
    public interface IGoogleAdSettingOptions
    {
        double Width { get; set; }
        double Height { get; set; }
    }

    public interface IGoogleContentAdSettingOptionsClass
    {
        double Width { get; set; }
        double Height { get; set; }
    }

    public sealed class AdSettingOptions : IGoogleAdSettingOptions
    {
        public AdSettingOptions()
        {
            // NaN marks an unset size; every comparison with NaN is false, so checks must use
            // double.IsNaN.
            Width = Double.NaN;
            Height = Double.NaN;
        }

        public double Width { get; set; }
        public double Height { get; set; }
    }

    public sealed class ContentAdSettingOptions : IGoogleAdSettingOptions, IGoogleContentAdSettingOptionsClass
    {
        public ContentAdSettingOptions()
        {
            Width = Double.NaN;
            Height = Double.NaN;
        }

        public double Width { get; set; }
        public double Height { get; set; }
    }

    /// <summary>
    /// For JavaScriptExchanger
    /// </summary>
    internal class MgExchanger
    {
        #region Fields
        #endregion

        #region Construction
        public MgExchanger()
        {

        }
        #endregion

        #region Properties
        #endregion

        #region Actions
        /// <summary>
        /// A handler left null makes its messages silently ignored.
        /// </summary>
        public Action<GenericExchangeMessage> RewardedAdAction { get; set; }
        public Action<ShowAdCommand> ShowAdAction { get; set; }
        public Action<ReportAdRewardFulfillmentCommand> ReportFulfilmentAction { get; set; }
        public Action<GenericExchangeMessage> CmpAction { get; set; }
        public Action<GenericExchangeMessage> FeedbackAction { get; set; }

        /// <summary>
        /// Example: method "showAd" with valid JSON yields a ShowAdCommand passed to ShowAdAction.
        /// Unknown methods, failed parses or missing handlers do nothing. The string match is
        /// case-sensitive.
        /// </summary>
        public string MgExchange(string method, string param)
        {
            // Never reassigned, so callers always receive an empty string.
            string result = string.Empty;

            switch (method)
            {
                case "rewardedAd":
                    {
                        // Deserialization runs before the null check, so the parameter is parsed
                        // even when no handler is set.
                        if (Utilities.JsonParseHelper.Deserialize<GenericExchangeMessage>(param, out var info)
                            && RewardedAdAction != null)
                        {
                            RewardedAdAction(info);
                        }
                        break;
                    }
                case "showAd":
                    {
                        if (Utilities.JsonParseHelper.Deserialize<ShowAdCommand>(param, out var info)
                            && ShowAdAction != null)
                        {
                            ShowAdAction(info);
                        }
                        break;
                    }
                case "reportAdRewardFulfillment":
                    {
                        if (Utilities.JsonParseHelper.Deserialize<ReportAdRewardFulfillmentCommand>(param, out var info)
                            && ReportFulfilmentAction != null)
                        {
                            ReportFulfilmentAction(info);
                        }
                        break;
                    }
                // Only the uppercase name matches; "cmp" falls through to nothing.
                case "CMP":
                    {
                        if (Utilities.JsonParseHelper.Deserialize<GenericExchangeMessage>(param, out var info)
                            && CmpAction != null)
                        {
                            CmpAction(info);
                        }
                        break;
                    }
                case "feedback":
                    {
                        if (Utilities.JsonParseHelper.Deserialize<GenericExchangeMessage>(param, out var info)
                            && FeedbackAction != null)
                        {
                            FeedbackAction(info);
                        }
                        break;
                    }
            }

            return result;
        }
        #endregion
    }  

    /// <summary>
    /// Handed to a navigated page: Callback and Tcs let it report back (Tcs with a ProcessResult),
    /// and CurrentFrame is the frame it navigated in.
    /// </summary>
    internal class NavigationParam
    {
        public Action Callback { get; set; }
      
        public TaskCompletionSource<Services.Core.Common.ProcessResult> Tcs { get; set; }

        public Frame CurrentFrame { get; set; }
    }

    /// <summary>
    /// Adds the URL for the consent page to load.
    /// </summary>
    internal class CmpNavigationParam : NavigationParam
    {
        public string Url { get; set; }
    }

}
