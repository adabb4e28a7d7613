// Stands in for the binding code the XAML compiler generates for x:Bind, shared by the views' .g.cs files:
// a view's bindings run once, as its root starts loading (after the code-behind has set the view model);
// a one-way binding sets its target at once and again as its source raises PropertyChanged for the bound
// property; the mute toggle's two-way IsChecked also writes the toggle's state back. And the ad views'
// three data templates (image, web page, video), each bound to an AdvertisementDisplayItem as the views'
// XAML declares it.
using System;
using System.ComponentModel;
using DaltaNia.Models;
using DaltaNia.Utilities;
using Microsoft.UI.Xaml.Controls;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Controls.Primitives;

namespace DaltaNia.DaltaNia_XamlTypeInfo
{
    internal static class XamlBindings
    {
        public static void Initialize(FrameworkElement root, Action bind)
        {
            var initialized = false;
            root.Loading += (sender, e) =>
            {
                if (initialized)
                    return;
                initialized = true;
                bind();
            };
        }

        public static void OneWay(INotifyPropertyChanged source, string property, Action update)
        {
            update();
            if (source != null)
                source.PropertyChanged += (sender, e) =>
                {
                    if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == property)
                        update();
                };
        }

        // <Button Click="{x:Bind ...}" />
        public static Button Button(Action click)
        {
            var button = new Button();
            button.Click += (sender, e) => click();
            return button;
        }

        // <ToggleButton IsChecked="{x:Bind Vm.IsMute, Mode=TwoWay}" Checked="{x:Bind Vm.MediaMute}" Unchecked="{x:Bind Vm.MediaUnmute}" />
        public static ToggleButton MuteButton(Action<bool> setIsMute, Action mediaMute, Action mediaUnmute)
        {
            var toggle = new ToggleButton();
            toggle.Checked += (sender, e) =>
            {
                setIsMute(true);
                mediaMute();
            };
            toggle.Unchecked += (sender, e) =>
            {
                setIsMute(false);
                mediaUnmute();
            };
            return toggle;
        }

        // <utilities:AdTemplateSelector VideoTemplate="..." WebTemplate="..." ImageTemplate="..." />
        public static AdTemplateSelector AdTemplates(RoutedEventHandler onVideoItemUnloaded, bool bindsPlayerLoaded = true) =>
            new AdTemplateSelector { VideoTemplate = VideoTemplate(onVideoItemUnloaded, bindsPlayerLoaded), WebTemplate = WebTemplate(), ImageTemplate = ImageTemplate() };

        // Converter="{StaticResource BooleanToVisibilityConverter}"
        public static Visibility Visible(bool value) =>
            (Visibility)new BooleanToVisibilityConverter().Convert(value, typeof(Visibility), null, null);

        // <Grid><Image Source="{x:Bind Source, Mode=OneWay}" Tapped="{x:Bind ClickAd}" /></Grid>
        public static DataTemplate ImageTemplate() => new DataTemplate(data =>
        {
            var item = (AdvertisementDisplayItem)data;
            var image = new Image();
            image.Tapped += (sender, e) => item.ClickAd();
            OneWay(item, nameof(item.Source), () => image.Source = item.Source);
            return new Grid { Children = { image } };
        });

        // <Grid><WebView2 Source="{x:Bind Url, Mode=OneWay}" Loaded="{x:Bind OnWebViewControlLoaded}"
        //     Unloaded="{x:Bind OnWebViewControlUnloaded}" NavigationCompleted="{x:Bind OnNavigationCompleted2}" /></Grid>
        public static DataTemplate WebTemplate() => new DataTemplate(data =>
        {
            var item = (AdvertisementDisplayItem)data;
            var webView = new WebView2();
            webView.Loaded += item.OnWebViewControlLoaded;
            webView.Unloaded += item.OnWebViewControlUnloaded;
            webView.NavigationCompleted += item.OnNavigationCompleted2;
            OneWay(item, nameof(item.Url), () => webView.Source = item.Url);
            return new Grid { Children = { webView } };
        });

        // <Grid Unloaded="OnVideoItemUnloaded"><MediaPlayerElement Source="{x:Bind MediaSource, Mode=OneWay}"
        //     Tapped="{x:Bind ClickAd}" Loaded="{x:Bind MediaPlayerLoaded}" /></Grid>, the last only where bindsPlayerLoaded.
        public static DataTemplate VideoTemplate(RoutedEventHandler onVideoItemUnloaded, bool bindsPlayerLoaded = true) => new DataTemplate(data =>
        {
            var item = (AdvertisementDisplayItem)data;
            var player = new MediaPlayerElement();
            player.Tapped += (sender, e) => item.ClickAd();
            if (bindsPlayerLoaded)
                player.Loaded += item.MediaPlayerLoaded;
            OneWay(item, nameof(item.MediaSource), () => player.Source = item.MediaSource);
            var grid = new Grid { Children = { player } };
            grid.Unloaded += onVideoItemUnloaded;
            return grid;
        });
    }
}
