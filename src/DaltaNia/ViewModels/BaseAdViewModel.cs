/*
 * Holds the state shared by ad view models. Init records the unit id, the completion source and a
 * cache path built from the category and the unit, and then applies options. The flags and
 * alignments bound by the view raise change notifications through SetProperty.
 */
using System.Threading.Tasks;
using Windows.UI.Xaml;
using DaltaNia.Models;
using DaltaNia.Services.Core.Common;
using DaltaNia.ViewModels.Core;

namespace DaltaNia.ViewModels
{
    internal abstract class BaseAdViewModel : BaseViewModel
    {
        #region Fields

        private bool _isCn;
        private bool _displayCloseButton;
        private bool _adUnitEnable;
        private HorizontalAlignment _controlHorizontalAlignment;
        private VerticalAlignment _controlVerticalAlignment;

        #endregion

        #region Properties

        /// <summary>
        /// Set by Init; derived view models complete it when the unit closes.
        /// </summary>
        public TaskCompletionSource<ProcessResult> Tcs { get;  protected set; }

        public string AdUnitId { get; protected set; }

        public string CachePath { get; protected set; }

        public string MediaType { get; set; }

        public bool IsCn
        {
            get => _isCn;
            set => SetProperty(ref _isCn, value);
        }

        public bool DisplayCloseButton
        {
            get => _displayCloseButton;
            set => SetProperty(ref _displayCloseButton, value);
        }

        public bool AdUnitEnable
        {
            get => _adUnitEnable;
            set => SetProperty(ref _adUnitEnable, value);
        }

        public HorizontalAlignment ControlHorizontalAlignment
        {
            get => _controlHorizontalAlignment;
            set => SetProperty(ref _controlHorizontalAlignment, value);
        }

        public VerticalAlignment ControlVerticalAlignment
        {
            get => _controlVerticalAlignment;
            set => SetProperty(ref _controlVerticalAlignment, value);
        }
        #endregion

        #region Public methods

        public virtual void Init(string adUnit, AdCategory adType, TaskCompletionSource<ProcessResult> tcs, IAdSettingOptions options)
        {
            IsCn = ApplicationManager2.AccessToken?.Region == "CN";
            AdUnitId = adUnit;
            Tcs = tcs;
            CachePath = System.IO.Path.Combine(adType.ToString(), adUnit);
            PrepareOptions(options);
        }

        #endregion

        #region Private methods

        /// <summary>
        /// options must be non-null, since MediaType is read from it. The close button shows when
        /// there is no access token, when the region is CN, or when the token allows closing.
        /// </summary>
        protected virtual void PrepareOptions(IAdSettingOptions options)
        {
            DisplayCloseButton = ApplicationManager2.AccessToken == null || IsCn || ApplicationManager2.AccessToken.AdClosable;
            MediaType = options.MediaType;
        }

        #endregion
    }
}
