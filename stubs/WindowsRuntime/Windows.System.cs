// Stand-in for the Windows Runtime namespaces Windows.System, Windows.System.Threading,
// Windows.System.Profile and Windows.System.UserProfile. Launching a URI writes it to standard
// output; timers run on System.Threading.Timer; device and user facts come from this machine.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Windows.ApplicationModel;
using Windows.Foundation;
using Windows.Security.ExchangeActiveSyncProvisioning;
using Windows.Storage.Streams;

namespace Windows.System
{
    public static class Launcher
    {
        /// <summary>Writes "Launcher.LaunchUriAsync: &lt;uri&gt;" to standard output and reports success.</summary>
        public static IAsyncOperation<bool> LaunchUriAsync(Uri uri)
        {
            Console.WriteLine("Launcher.LaunchUriAsync: " + uri);
            return Task.FromResult(true).AsAsyncOperation();
        }
    }
}

namespace Windows.System.Threading
{
    public delegate void TimerElapsedHandler(ThreadPoolTimer timer);

    public sealed class ThreadPoolTimer
    {
        private readonly TimerElapsedHandler _handler;
        private readonly Timer _timer;
        private volatile bool _cancelled;

        private ThreadPoolTimer(TimerElapsedHandler handler, TimeSpan period)
        {
            _handler = handler;
            _timer = new Timer(_ => Elapse(), null, period, period);
        }

        /// <summary>Calls the handler on a thread pool thread each time the period passes, until cancelled.</summary>
        public static ThreadPoolTimer CreatePeriodicTimer(TimerElapsedHandler handler, TimeSpan period)
        {
            if (handler == null)
                throw new ArgumentNullException(nameof(handler));
            return new ThreadPoolTimer(handler, period);
        }

        public void Cancel()
        {
            _cancelled = true;
            _timer.Dispose();
        }

        /// <summary>
        /// Not part of the Windows API: runs the handler now, on the calling thread, as the period
        /// passing would. Does nothing once the timer is cancelled.
        /// </summary>
        public void Elapse()
        {
            if (!_cancelled)
                _handler(this);
        }
    }
}

namespace Windows.System.Profile
{
    public static class AnalyticsInfo
    {
        public static AnalyticsVersionInfo VersionInfo { get; } = new AnalyticsVersionInfo();
    }

    public sealed class AnalyticsVersionInfo
    {
        internal AnalyticsVersionInfo()
        {
        }

        public string DeviceFamily => "Windows.Desktop";

        /// <summary>The operating system version packed as Windows packs it: major, minor, build, revision in 16 bits each.</summary>
        public string DeviceFamilyVersion
        {
            get
            {
                Version v = Environment.OSVersion.Version;
                ulong packed = (Part(v.Major) << 48) | (Part(v.Minor) << 32) | (Part(v.Build) << 16) | Part(v.Revision);
                return packed.ToString(CultureInfo.InvariantCulture);
            }
        }

        private static ulong Part(int value) => value < 0 ? 0 : (ulong)(value & 0xFFFF);
    }

    public static class HardwareIdentification
    {
        /// <summary>A token for this machine and this app: the SHA-256 of the machine id and the package name. The nonce is not used.</summary>
        public static HardwareToken GetPackageSpecificToken(IBuffer nonce)
        {
            byte[] input = Encoding.UTF8.GetBytes(EasClientDeviceInformation.MachineId() + Package.Current.Id.Name);
            return new HardwareToken(SHA256.HashData(input).AsBuffer());
        }
    }

    public sealed class HardwareToken
    {
        internal HardwareToken(IBuffer id) => Id = id;

        public IBuffer Id { get; }
    }
}

namespace Windows.System.UserProfile
{
    public static class AdvertisingManager
    {
        /// <summary>Empty: this machine has no advertising id.</summary>
        public static string AdvertisingId => string.Empty;
    }

    public static class GlobalizationPreferences
    {
        /// <summary>The current region; "US" when the current culture is the invariant one, which has no region.</summary>
        public static string HomeGeographicRegion
        {
            get
            {
                string region = RegionInfo.CurrentRegion.TwoLetterISORegionName;
                return region == "IV" ? "US" : region;
            }
        }

        public static IReadOnlyList<string> Languages
        {
            get
            {
                CultureInfo culture = CultureInfo.CurrentUICulture;
                return new[] { string.IsNullOrEmpty(culture.Name) ? "en-US" : culture.Name };
            }
        }
    }
}
