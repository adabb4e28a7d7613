/*
 * Collects platform, package, hardware, locale, advertising and network details and exposes them
 * through one lazily created shared instance. The first read of Info runs the constructor, and
 * Initialize then fills most properties in a fixed order from package metadata, analytics version
 * info, EAS client device information, the package-specific hardware token, the local data folder
 * path, globalization preferences and active network interfaces. Screen size and scale are not
 * filled there: InitialScreenInfo must be awaited on its own, and it runs on the main view's
 * dispatcher because the per-view display APIs need the UI thread. The sign and tag strings are
 * static, built on a thread-pool task on first request and cached after that.
 */
using DaltaNia.Common;
using System;
using System.Diagnostics;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Windows.ApplicationModel;
using Windows.ApplicationModel.Core;
using Windows.ApplicationModel.Store;
using Windows.Foundation.Metadata;
using Windows.Globalization;
using Windows.Graphics.Display;
using Windows.Security.Cryptography;
using Windows.Security.ExchangeActiveSyncProvisioning;
using Windows.Storage;
using Windows.Storage.Streams;
using Windows.System.Profile;
using Windows.System.UserProfile;
using Windows.UI.ViewManagement;

namespace DaltaNia.Utilities
{
    /// <summary>
    /// 设备基础信息
    /// </summary>
    sealed class DeviceInfo
    {
        /// <summary>
        /// 设备类型
        /// </summary>
        public enum DeviceType
        {
            /// <summary>
            /// 未知类型
            /// </summary>
            Unknown,

            /// <summary>
            /// 移动端
            /// </summary>
            Mobile,

            /// <summary>
            /// 桌面端
            /// </summary>
            Desktop,

            /// <summary>
            /// 游戏主机端
            /// </summary>
            Xbox,

            /// <summary>
            /// 全息技术
            /// </summary>
            Holographic,

            /// <summary>
            /// 工作团队
            /// </summary>
            Team,

            /// <summary>
            /// 通用
            /// </summary>
            Universal,

            /// <summary>
            /// 物联网
            /// </summary>
            IoT
        }

        #region 单例模式
        /// <summary>
        /// Holds the single instance; stays null until the first read of Info finishes
        /// construction.
        /// </summary>
        private static DeviceInfo _info = null;
        private static readonly object SyncObj = new object();

        /// <summary>
        /// Runs the whole initialization synchronously, so whichever thread first reads Info bears
        /// the cost of every lookup, including network interface enumeration.
        /// </summary>
        internal DeviceInfo()
        {
            Initialize();
        }

        public static DeviceInfo Info
        {
            get
            {
                // Double-checked locking: the outer check skips the lock once the instance exists,
                // and the inner check makes two threads racing on first access build only one
                // instance.
                if (_info == null)
                {
                    lock (SyncObj)
                    {
                        if (_info == null)
                            _info = new DeviceInfo();
                    }
                }
                return _info;
            }
        }
        #endregion

        #region 平台信息

        /// <summary>
        /// 平台名称
        /// </summary>
        public string OsName
        {
            get;
            private set;
        }
        /// <summary>
        /// 操作系统版本
        /// </summary>
        public string OsVersion { get; private set; }

        /// <summary>
        /// SDK 名称
        /// </summary>
        public string SdkName
        {
            get
            {
                return "DaltaNia.UWP";
            }
        }

        /// <summary>
        /// SDK 版本
        /// </summary>
        public string SdkVersion
        {
            get
            {
                return "1.0.0.0.w";
            }
        }
        #endregion

        #region 设备信息

        /// <summary>
        /// 获取设备厂商名称
        /// </summary>
        public string DeviceManufacturer { get; private set; }

        /// <summary>
        /// 获取设备唯一ID
        /// </summary>
        public string DeviceId { get; private set; }
        /// <summary>
        /// Splits the store link URI on '/' and returns the first segment that starts with "9". For
        /// example, segments "app" and "9ABC" yield "9ABC". If no segment matches, it returns an
        /// empty string.
        /// </summary>
        internal string AppId
        {
            get
            {
                foreach (var item in CurrentApp.LinkUri.ToString().Split('/'))
                {
                    if (item.StartsWith("9"))
                    {
                        return item;
                    }
                }
                return string.Empty;
            }
        }

        /// <summary>
        /// 获取设备名称
        /// </summary>
        public string DeviceName { get; private set; }
        internal string PackageName
        {
            get
            {
                // Both Package.Current and its Id are checked, so a missing package identity gives
                // an empty name instead of an exception.
                if (Package.Current != null && Package.Current.Id != null) return Package.Current.Id.Name;
                return string.Empty;
            }
        }
        /// <summary>
        /// Reads the package-specific hardware token into a byte array and writes each byte as a
        /// three-digit decimal, so the result is three characters per byte. For example, bytes 5,
        /// 42, 200 become "005042200". Any exception gives an empty string.
        /// </summary>
        internal string Ashwid
        {
            get { try{  var id = HardwareIdentification.GetPackageSpecificToken(null);
                    using (var dataReader = DataReader.FromBuffer(id.Id))
                    {
                        var bytes = new byte[id.Id.Length];
                        dataReader.ReadBytes(bytes);
                        StringBuilder builder = new StringBuilder();
                        foreach (var item in bytes)
                        {
                            var str = item.ToString();
                            // Zero-padding to a fixed width keeps each byte's digits separable;
                            // without it, 1,23 and 12,3 would both produce "123".
                            if (1 == str.Length) builder.Append("00" + str);
                            else if (2 == str.Length) builder.Append("0" + str);
                            else builder.Append(str);
                        }
                        return builder.ToString();
                    }
                }
                catch (Exception) { }
                return string.Empty;
            }
        }
        /// <summary>
        /// Same Major.Minor.Build.Revision format as AppVersion, but it is recomputed on every
        /// read.
        /// </summary>
        internal string Packageversion
        {
            get
            {
                if (Package.Current != null && Package.Current.Id != null)
                {
                    var v = Package.Current.Id.Version;
                    return $"{v.Major}.{v.Minor}.{v.Build}.{v.Revision}";
                }
                return string.Empty;
            }
        }
        internal string Sdkflag { get { return "1"; } }
        /// <summary>
        /// 获取应用版本
        /// </summary>
        public string AppVersion { get; private set; }

        /// <summary>
        /// 获取应用位置
        /// </summary>
        public string AppUrl { get; private set; }

        /// <summary>
        /// 本地数据目录
        /// </summary>
        public string Win10Local { get; private set; }

        /// <summary>
        /// 应用平台版本
        /// </summary>
        public string AppPlatformVersion
        {
            get
            {
                return "10.0";
            }
        }

        /// <summary>
        /// 获取设备固件版本
        /// </summary>
        public string DeviceFirmwareVersion { get; private set; }

        /// <summary>
        /// 获取设备硬件版本
        /// </summary>
        public string DeviceHardwareVersion { get; private set; }

        /// <summary>
        /// 获取设备总内存
        /// </summary>
        public long DeviceTotalMemory { get; private set; }

        /// <summary>
        /// 获取设备类型
        /// </summary>
        public DeviceType DeviceFamily
        {
            // Reads the analytics device family string on each call and returns the first keyword
            // it contains, checked in the order below. For example, "Windows.Desktop" maps to
            // Desktop. An empty string or no matching keyword gives Unknown.
            get
            {
                //HACK 尝试枚举设备类型
                string family = AnalyticsInfo.VersionInfo.DeviceFamily;
                if (!string.IsNullOrEmpty(family))
                {
                    if (family.Contains("Mobile")) return DeviceType.Mobile;
                    if (family.Contains("Desktop")) return DeviceType.Desktop;
                    if (family.Contains("Xbox")) return DeviceType.Xbox;
                    if (family.Contains("Holographic")) return DeviceType.Holographic;
                    if (family.Contains("Team")) return DeviceType.Team;
                    if (family.Contains("Universal")) return DeviceType.Universal;
                    if (family.Contains("IoT")) return DeviceType.IoT;
                }

                return DeviceType.Unknown;
            }
        }

        /// <summary>
        /// 获取可视宽度
        /// </summary>
        public double ViewWidth { get; private set; }

        /// <summary>
        /// 获取可视高度
        /// </summary>
        public double ViewHeight { get; private set; }

        /// <summary>
        /// 获取物理像素和设备独立像素之间的缩放比例
        /// </summary>
        public double ScaleFactor { get; private set; }

        /// <summary>
        /// 获取设备签名
        /// </summary>
        public string DeviceSign
        {
            get
            {
                // Returns the static cache directly, so it is null until GetDeviceSignAsync has
                // filled it, and null again after DiscardSign.
                return _deviceSign;
            }
        }

        /// <summary>
        /// 获取广告标识
        /// </summary>
        public string AdvertisingId { get; private set; }

        /// <summary>
        /// 语言区域
        /// </summary>
        public string Language { get; private set; }

        /// <summary>
        /// 国家地区
        /// </summary>
        public string Region { get; private set; }

        /// <summary>
        /// 应用商店
        /// </summary>
        public string StoreIma { get; private set; }

        /// <summary>
        /// 是否以调试模式运行
        /// </summary>
        public bool IsDebug { get; private set; }

        /// <summary>
        /// 通电毫秒数
        /// </summary>
        public int TickCount { get; set; }
        #endregion

        #region 设备连接
        /// <summary>
        /// 网关 IPv4
        /// </summary>
        internal string GatewayIpV4 { get; private set; }

        /// <summary>
        /// 网关 IPv6
        /// </summary>
        internal string GatewayIpV6 { get; private set; }

        /// <summary>
        /// 网关 MAC 地址
        /// </summary>
        internal string GatewayMacAddress { get; private set; }

        /// <summary>
        /// 本机 IPv4
        /// </summary>
        internal string LocalIpV4 { get; private set; }

        /// <summary>
        /// 本机 IPv6
        /// </summary>
        internal string LocalIpV6 { get; private set; }

        /// <summary>
        /// 本机 MAC 地址
        /// </summary>
        internal string LocalMacAddress { get; private set; }

        /// <summary>
        /// 本地掩码
        /// </summary>
        internal string LocalNetmask { get; private set; }
        #endregion

        #region 其他信息
        /// <summary>
        /// Static, so the values are shared across instances; the async getters fill them lazily.
        /// </summary>
        private static string _deviceSign = null;
        private static string _deviceTag = null;
        #endregion

        #region 初始化
        /// <summary>
        /// OsName and StoreIma are taken only when a package identity exists, and OsName falls back
        /// below otherwise. TickCount records milliseconds since boot at the moment the singleton
        /// is built, not when it is later read. An exception from a step without its own try block
        /// leaves the constructor, so _info stays null and the next read of Info retries.
        /// </summary>
        private void Initialize()
        {
            if (Package.Current != null && Package.Current.Id != null)
            {
                var v = Package.Current.Id.Version;
                AppVersion = $"{v.Major}.{v.Minor}.{v.Build}.{v.Revision}";
                OsName = AnalyticsInfo.VersionInfo.DeviceFamily;
                StoreIma = "3";
            }
            if (string.IsNullOrWhiteSpace(OsName)) OsName = "Windows.Universal";
            InitializeDeviceVersion();
            TickCount = Environment.TickCount;
            InitializeDeviceInfo();
            InitDeviceId();
            InitializeAppUrl();
            InitializeUiLanguageAndRegion();
            InitAdvertisingId();
            InitEssentialNetworkInfo();

        }

        /// <summary>
        /// DeviceFamilyVersion is a decimal string of a 64-bit value that packs four 16-bit fields,
        /// high to low. For example, "2814751014977536" is 10&lt;&lt;48 plus 19041&lt;&lt;16, which
        /// gives "10.0.19041.0".
        /// </summary>
        private void InitializeDeviceVersion()
        {
            if (ulong.TryParse(AnalyticsInfo.VersionInfo.DeviceFamilyVersion, out ulong version))
            {
                ulong major = (version & 0xFFFF000000000000L) >> 48;
                ulong minor = (version & 0x0000FFFF00000000L) >> 32;
                ulong build = (version & 0x00000000FFFF0000L) >> 16;
                ulong revision = (version & 0x000000000000FFFFL);
                OsVersion = $"{major}.{minor}.{build}.{revision}";
                // A non-numeric or missing version string skips this return and falls through to
                // the fixed default.
                return;
            }

            //NOTE 获取操作系统版本失败，输出默认值
            OsVersion = "10.0.10240.0";
        }

        /// <summary>
        /// Copies the EAS client fields directly. IsDebug is true when a debugger is attached;
        /// otherwise it is true when the product name contains "Virtual" or the SKU contains
        /// "Microsoft Virtual", using case-sensitive matching.
        /// </summary>
        private void InitializeDeviceInfo()
        {
            var info = new EasClientDeviceInformation();
            DeviceManufacturer = info.SystemManufacturer;
            DeviceName = info.SystemProductName;
            DeviceFirmwareVersion = info.SystemFirmwareVersion;
            DeviceHardwareVersion = info.SystemHardwareVersion;
            IsDebug = Debugger.IsAttached;
            if (!IsDebug)
            {
                if (info.SystemProductName.Contains("Virtual"))
                    IsDebug = true;
                if (info.SystemSku.Contains("Microsoft Virtual"))
                    IsDebug = true;
            }
        }
        /// <summary>
        /// Prefers the Base64 of the package-specific hardware token. If that is unavailable or
        /// fails, it uses the Base64 of the ASCII text of the EAS Id GUID; a 36-character GUID
        /// gives 48 Base64 characters. If both fail, DeviceId stays null.
        /// </summary>
        private void InitDeviceId()
        {
            int length;
            try
            {
                // The presence check avoids calling an API that some device families lack; the
                // catch also absorbs failures from the call itself.
                if (ApiInformation.IsTypePresent("Windows.System.Profile.HardwareIdentification"))
                {
                    IBuffer buffer = HardwareIdentification.GetPackageSpecificToken(null).Id;
                    DeviceId = CryptographicBuffer.EncodeToBase64String(buffer);
                }
            }
            catch
            {

            }
            if (string.IsNullOrEmpty(DeviceId))
            {
                try
                {
                    EasClientDeviceInformation deviceInformation = new EasClientDeviceInformation();
                    DeviceId = Convert.ToBase64String(Encoding.ASCII.GetBytes(deviceInformation.Id.ToString()));
                }
                catch
                {

                }
            }
            // An id over 100 characters is shortened to its first 34 characters, the Md5Hash of
            // the full id, and its last 34 characters, so it stays distinct while bounded in
            // length.
            if (!string.IsNullOrEmpty(DeviceId))
            {
                length = DeviceId.Length;
                if (length > 100)
                    DeviceId = DeviceId.Substring(0, 34) + SecurityHelper.Md5Hash(DeviceId) + DeviceId.Substring(length - 34);
            }
        }

        /// <summary>
        /// Takes the text between "Packages\" and "\LocalState" in the local folder path as AppUrl.
        /// For example, "...\Packages\Pkg_x\LocalState" gives "Pkg_x", and Win10Local becomes
        /// "...\Packages\{0}\LocalState" so a format call can rebuild the path. If the markers are
        /// absent, the Substring arguments can go out of range; the exception is swallowed and both
        /// properties stay null.
        /// </summary>
        private void InitializeAppUrl()
        {
            try
            {
                //HACK 获取应用的位置
                string local = ApplicationData.Current.LocalFolder.Path;
                string start = "Packages\\";
                string end = "\\LocalState";
                int startIndex = local.IndexOf(start, StringComparison.Ordinal);
                int endIndex = local.IndexOf(end, StringComparison.Ordinal);
                string url = local.Substring(startIndex + start.Length, endIndex - startIndex - start.Length);
                AppUrl = url;
                Win10Local = local.Replace(AppUrl, @"{0}");
            }
            catch { }
        }

        /// <summary>
        /// Region is the user's home geographic region and Language is the first preferred
        /// language. Setting PrimaryLanguageOverride is an app-wide side effect that steers
        /// resource lookup to that language.
        /// </summary>
        private void InitializeUiLanguageAndRegion()
        {
            //NOTE 获取应用语言和地区
            Region = GlobalizationPreferences.HomeGeographicRegion;
            Language = GlobalizationPreferences.Languages[0];
            ApplicationLanguages.PrimaryLanguageOverride = Language;
        }

        /// <summary>
        /// A failure leaves AdvertisingId null rather than stopping initialization.
        /// </summary>
        private void InitAdvertisingId()
        {
            try
            {
                AdvertisingId = AdvertisingManager.AdvertisingId;
            }
            catch { }
        }

        /// <summary>
        /// Clearing the cache makes the next GetDeviceSignAsync call run InitializeDeviceSign
        /// again.
        /// </summary>
        internal static void DiscardSign()
        {
            _deviceSign = null;
        }

        /// <summary>
        /// Awaiting RunAsync means the task completes only after the delegate has run on the UI
        /// thread. ScaleFactor is raw pixels per view pixel. On mobile the size comes from the core
        /// window bounds by orientation; other families use the application view's visible bounds.
        /// </summary>
        internal static async Task InitialScreenInfo()
        {
            await CoreApplication.MainView.CoreWindow.Dispatcher.RunAsync(Windows.UI.Core.CoreDispatcherPriority.Normal, () =>
            {
                var display = DisplayInformation.GetForCurrentView();
                DeviceInfo.Info.ScaleFactor = display.RawPixelsPerViewPixel;
                if (DeviceInfo.Info.DeviceFamily == DeviceType.Mobile)
                {
                    var window = CoreApplication.MainView.CoreWindow;
                    switch (display.CurrentOrientation)
                    {
                        case DisplayOrientations.Landscape:
                        case DisplayOrientations.LandscapeFlipped:
                            DeviceInfo.Info.ViewHeight = window.Bounds.Height;
                            DeviceInfo.Info.ViewWidth = window.Bounds.Width;
                            break;
                        case DisplayOrientations.None:
                        case DisplayOrientations.Portrait:
                        case DisplayOrientations.PortraitFlipped:
                            // In portrait orientations the bounds are stored swapped. For example,
                            // a 360-wide, 640-high window gives ViewWidth 640 and ViewHeight 360.
                            DeviceInfo.Info.ViewHeight = window.Bounds.Width;
                            DeviceInfo.Info.ViewWidth = window.Bounds.Height;
                            break;
                        // Any other orientation value leaves the previous size unchanged.
                        default:
                            break;
                    }
                }
                else
                {
                    var appview = ApplicationView.GetForCurrentView();
                    // The origin offset is added to the extent, so these hold the bottom and right
                    // edges. For example, Y 32 with height 700 gives ViewHeight 732.
                    DeviceInfo.Info.ViewHeight = appview.VisibleBounds.Y + appview.VisibleBounds.Height;
                    DeviceInfo.Info.ViewWidth = appview.VisibleBounds.X + appview.VisibleBounds.Width;
                }
            });
        }

        /// <summary>
        /// Runs on the thread pool. The first call, or the first call after DiscardSign, fills the
        /// cache; later calls return the cached value without initializing.
        /// </summary>
        internal static async Task<string> GetDeviceSignAsync()
        {
            return await Task.Run(() =>
            {
                if (_deviceSign == null)
                    InitializeDeviceSign();
                return _deviceSign;
            });
        }

        private static void InitializeDeviceSign()
        {
            _deviceSign = "";
        }

        /// <summary>
        /// Same lazy pattern as the sign, but nothing in this class resets the tag, so it stays
        /// cached for the process lifetime.
        /// </summary>
        internal static async Task<string> GetDeviceTagAsync()
        {
            return await Task.Run(() =>
            {
                if (_deviceTag == null)
                    InitializeDeviceTag();
                return _deviceTag;
            });
        }

        private static void InitializeDeviceTag()
        {
            _deviceTag = "";
        }
        #endregion

        #region 设备连接
        /// <summary>
        /// Walks every interface that is up and not loopback, skipping those whose MAC prefix is in
        /// the virtual list. Each remaining interface overwrites the properties, so every value
        /// comes from the last qualifying interface that supplied it.
        /// </summary>
        private void InitEssentialNetworkInfo()
        {
            var networkInterfaces = NetworkInterface.GetAllNetworkInterfaces().Where(
                ni => ni.OperationalStatus == OperationalStatus.Up
                && ni.NetworkInterfaceType != NetworkInterfaceType.Loopback);

            foreach (var item in networkInterfaces)
            {
                var properties = item.GetIPProperties();
                var mac = item.GetPhysicalAddress().ToString();
                if (IsVirtualByMacAddress(mac)) continue;
                if (mac.Length >= 12)
                    LocalMacAddress = string.Join(":", Enumerable.Range(0, 6).Select(i => mac.Substring(i * 2, 2)));
                var unicastAddress = properties.UnicastAddresses.FirstOrDefault(addr => addr.Address.AddressFamily == AddressFamily.InterNetwork);
                if (unicastAddress != null)
                {
                    LocalIpV4 = unicastAddress.Address.ToString();
                    LocalNetmask = unicastAddress.IPv4Mask.ToString();
                }
                // Link-local IPv6 addresses are skipped so only a routable address is kept.
                unicastAddress = properties.UnicastAddresses.FirstOrDefault(
                    addr => addr.Address.AddressFamily == AddressFamily.InterNetworkV6
                    && !addr.Address.IsIPv6LinkLocal);
                if (unicastAddress != null)
                    LocalIpV6 = unicastAddress.Address.ToString();
                foreach (var gatewayAddress in properties.GatewayAddresses)
                {
                    // Every gateway that is not IPv4 is treated as IPv6.
                    if (gatewayAddress.Address.AddressFamily == AddressFamily.InterNetwork)
                        GatewayIpV4 = gatewayAddress.Address.ToString();
                    else
                        GatewayIpV6 = gatewayAddress.Address.ToString();
                }
            }
        }

        /// <summary>
        /// Strips ':' and '-' and compares the first six hex digits, upper-cased, with a fixed
        /// list. For example, "0a1b2c3d4e5f" gives "0A1B2C", which is not listed, so the result is
        /// false. Strings shorter than eight characters, including empty ones, count as not
        /// virtual.
        /// </summary>
        private bool IsVirtualByMacAddress(string macAddress)
        {
            if (string.IsNullOrEmpty(macAddress) || macAddress.Length < 8) return false;
            var mac = macAddress.Replace(":", "").Replace("-", "").Substring(0, 6).ToUpper();
            var virtualMac = new System.Collections.Generic.List<string>
            {
                "000C29",
                "005056",
                "000569",
                "080027",
                "0A0027",
                "001C14",
                "001C42",
                "0003FF",
                "001DD8",
                "002248",
                "2C4138",
                "0E1134"
            };
            return virtualMac.Contains(mac);
        }
        #endregion
    }
}
