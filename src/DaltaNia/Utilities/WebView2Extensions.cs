/*
 * Calls a page function by running the script "functionName(json);" in the web view.
 */
using System;
using System.Threading.Tasks;
using Microsoft.UI.Xaml.Controls;

namespace DaltaNia.Utilities
{
    internal static class WebView2Extensions
    {
        /// <summary>
        /// 调用页面中的函数, 参数为 JSON
        /// </summary>
        public static async Task<string> ExecuteScriptFunctionAsync(this WebView2 webView, string functionName, string json)
        {
            // The json is inserted as script text unchanged. The result is the JSON-encoded string
            // that ExecuteScriptAsync returns.
            return await webView.ExecuteScriptAsync(functionName + "(" + json + ");");
        }
    }
}
