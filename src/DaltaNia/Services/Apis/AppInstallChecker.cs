/*
 * Decides whether a package is installed by trying up to five folder templates in turn, stopping
 * at the first one that can be listed or that denies access. Each template takes the identifier in
 * place of {0}. A GUID identifier is rewritten in braced upper-case form and tried against the
 * Windows 10 template, then the two Wp8 templates, then the Wp81 ones. Any other identifier tries
 * the Wp81 templates right after Windows 10.
 */
using System;
using System.IO;
using static DaltaNia.Utilities.DeviceInfo;

namespace DaltaNia.Services.Apis
{
    internal class AppInstallChecker
    {
        private const string Wp8Local = @"C:\Data\Users\DefApps\AppData\{0}\Local";
        private const string Wp8SdCard = @"D:\WPSystem\AppData\{0}\local";
        private const string Wp81Local = @"C:\Data\Users\DefApps\APPDATA\Local\Packages\{0}\LocalState";
        private const string Wp81SdCard = @"D:\WPSystem\AppData\Local\Packages\{0}\LocalState";

        public AppInstallChecker(string id, string pfn)
        {
            Id = id;
            Pfn = pfn;
        }

        public bool Check()
        {
            // Each number selects a case in the switch below, and the array order decides which
            // template is tried first.
            var orders = new[] { 5, 3, 4, 1, 2 };
            var pfn = Pfn;

            if (Guid.TryParse(Pfn, out var guid))
            {
                // For example "b3c1d2e4-..." becomes "{B3C1D2E4-...}", with braces and upper-case
                // hex, before it is placed into the templates.
                pfn = guid.ToString("B").ToUpper();
                orders = new[] { 5, 1, 2, 3, 4 };
            }

            var installed = false;

            foreach (var order in orders)
            {
                switch (order)
                {
                    case 1:
                        installed = DetectCore(Wp8Local, pfn);
                        break;
                    case 2:
                        installed = DetectCore(Wp8SdCard, pfn);
                        break;
                    case 3:
                        installed = DetectCore(Wp81Local, pfn);
                        break;
                    case 4:
                        installed = DetectCore(Wp81SdCard, pfn);
                        break;
                    case 5:
                        installed = DetectCore(Info.Win10Local, pfn);
                        break;
                }

                if (installed)
                    break;
            }

            return installed;
        }

        private static bool DetectCore(string path, string pfn)
        {
            try
            {
                Directory.GetDirectories(string.Format(path, pfn));
                return true;
            }
            catch (UnauthorizedAccessException)
            {
                // Denied access still shows that the folder exists.
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public string Id { get; }
        public string Pfn { get; }
    }
}
