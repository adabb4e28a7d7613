/*
 * Reads strings from the SDK's own resource map. The loader is created on the first call and
 * reused after that.
 */
using Windows.ApplicationModel.Resources;

namespace DaltaNia.Utilities
{
    internal static class ResourceLoaderHelper
    {
        private static ResourceLoader _loader;

        /// <summary>
        /// 读取 SDK 资源 (Strings/*/Resources.resw) 中的字符串
        /// </summary>
        public static string GetString(string key)
        {
            if (_loader == null)
            {
                // Bound to the "DaltaNia/Resources" map rather than the app's default map, so the
                // SDK's keys resolve.
                _loader = ResourceLoader.GetForViewIndependentUse("DaltaNia/Resources");
            }

            return _loader.GetString(key);
        }
    }
}
