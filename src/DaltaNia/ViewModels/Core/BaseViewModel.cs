using DaltaNia.Models.Core;
using System;
using System.Runtime.CompilerServices;
using Windows.UI.Xaml.Navigation;

namespace DaltaNia.ViewModels.Core
{
    /// <summary>
    /// Base for page view models. It forces a full garbage collection whenever a page is entered or
    /// left.
    /// </summary>
    internal class BaseViewModel : NotifyBase, INavigationAware
    {
        #region -- INavigationAware接口实现  --
        /// <summary>
        /// 页面导航进入(接口实现)
        /// </summary>
        /// <param name="e">导航模式</param>
        /// <param name="param">参数</param>
        /// <param name="sourcePageType">原页面类名</param>
        public virtual void OnNavigatedTo(NavigationMode e, object param, Type sourcePageType)
        {
            // This runs on every entry, whatever the navigation mode, for any override that calls
            // base.
            GC.Collect();
        }
        /// <summary>
        /// 页面导航离开(接口实现)
        /// </summary>
        /// <param name="e">导航模式</param>
        /// <param name="param">参数</param>
        /// <param name="sourcePageType">目标页面类名</param>
        public virtual void OnNavigatedFrom(NavigationMode e, object param, Type sourcePageType)
        {
            GC.Collect();
        }
        #endregion


        #region -- 页面加载和页面卸载及退出程序  --

        /// <summary> 页面加载 </summary>
        public virtual void OnLoaded()
        {
        }

        /// <summary> 页面卸载 </summary>
        public virtual void OnUnloaded()
        {
        }


        /// <summary> 退出APP进行临时数据的回收 </summary>
        public virtual void OnCleanUp()
        {
        }

        #endregion
    }
}
