/*
 * Reads the Store campaign id of the current app. Each attempt tries the user's owned SKU first,
 * then the custom policy field in the license's extended JSON, or the older CurrentApp API when
 * StoreContext is not available. GetCidAsync repeats the attempt while it returns empty and yields
 * an empty string if every try fails.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Windows.ApplicationModel.Store;
using Windows.Data.Json;
using Windows.Foundation.Metadata;
using Windows.Services.Store;

namespace DaltaNia.Utilities
{
    internal class CampaignHelper
    {
        #region -- 获取 CampaignId  --
        /// <summary>
        /// Counts attempts including the first; the 100 ms delay follows every empty result, the
        /// fifth included, so five failures spend about 500 ms waiting.
        /// </summary>
        private const int MaxCidRequestTimes = 5;
        /// <summary> 
        /// 获取 CampaignId 
        /// 以 "PLAY1_" 开头为“免费启动”游戏道具, 调用前请先登录玩家账号
        /// </summary>
        public static async Task<string> GetCidAsync()
        {
            for (int i = 0; i < MaxCidRequestTimes; i++)
            {
                var cid = await GetCid();

                if (!string.IsNullOrEmpty(cid))
                {
                    return cid;
                }

                await Task.Delay(100);
            }

            return string.Empty;
        }

        private static async Task<string> GetCid()
        {
            try
            {
                if (ApiInformation.IsTypePresent("Windows.Services.Store.StoreContext"))
                {
                    var context = StoreContext.GetDefault();

                    var product = (await context.GetStoreProductForCurrentAppAsync()).Product;
                    var sku = product?.Skus.FirstOrDefault(s => s.IsInUserCollection);
                    if (sku != null)
                    {
                        return sku.CollectionData.CampaignId;
                    }

                    var license = await context.GetAppLicenseAsync();
                    // If ExtendedJsonData is not valid JSON, Parse throws, the catch below returns
                    // an empty string, and the caller counts it as a failed try.
                    var extendedData = JsonObject.Parse(license.ExtendedJsonData);
                    if (extendedData.ContainsKey("customPolicyField1"))
                    {
                        return extendedData["customPolicyField1"].GetString();
                    }

                    return string.Empty;
                }
                else
                {
                    return await CurrentApp.GetAppPurchaseCampaignIdAsync();
                }
            }
            catch
            {
                //ignore
            }

            return string.Empty;
        }
        #endregion
    }
}
