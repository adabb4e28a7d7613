// Stand-in for the DaltaNia ad service: the H5 ad SDK script that the SDK injects into an H5 game page.
(function (w) {
  "use strict";

  // Numbers of the SDK's AdType.
  w.MgAdType = { FullScreen: 1, ExistScreen: 2, Banner: 3, Interstitial: 4, Couplet: 5, Reward: 6, Feed: 7, Embeded: 8 };

  function exchange(method, command) {
    var sdk = w.chrome && w.chrome.webview && w.chrome.webview.hostObjects && w.chrome.webview.hostObjects.MGADSDK;
    if (!sdk) {
      console.warn("MGADSDK is not available", method, command);
      return null;
    }
    return sdk.MgExchange(method, JSON.stringify(command));
  }

  // Shows an ad of a unit: adType is one of MgAdType, media "image", "video", "web" or "".
  w.showAd = function (unitId, adType, media, comment) {
    return exchange("showAd", { unitId: unitId, adType: adType, media: media || "", comment: comment || "" });
  };

  // Tells the SDK that the game has given the player the reward of a rewarded ad.
  w.reportAdRewardFulfillment = function (unitId, resourceId, materialId, rewardId) {
    return exchange("reportAdRewardFulfillment",
      { unitId: unitId, resourceId: resourceId, materialId: materialId, rewardId: rewardId });
  };

  // The SDK calls these with the event's JSON; a game may define its own before this script runs.
  if (typeof w.MgWebAdCloseCallBack !== "function") {
    w.MgWebAdCloseCallBack = function (args) { console.log("ad closed", args); };
  }
  if (typeof w.MgWebAdClickCallBack !== "function") {
    w.MgWebAdClickCallBack = function (args) { console.log("ad clicked", args); };
  }
})(window);
