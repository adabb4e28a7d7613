namespace DaltaNia
{
    using DaltaNia.Models;
    using DaltaNia.Services.Core.Common;
    using System;

    public sealed class AdvertisingManager
    {
        public AdvertisingManager(){}
        
        public static event EventHandler<AdOpenEventArgs> OpenAdEvent;
        public static event EventHandler<AdClickEventArgs> ClickAdEvent;
        public static event EventHandler<AdCloseEventArgs> CloseAdEvent;
    }
}
