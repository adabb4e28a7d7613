// The game's part: it calls the DaltaNia SDK's public classes and prints each result and each SDK event.
// Usage: dotnet run --project example -- COMMAND... (commands run in order)
//   init APPID SECRETKEY        ApplicationManager2.Initialize
//   ad TYPE UNIT [MEDIA] [left|right]   AdManager.ShowAd (TYPE: Banner, Interstitial, Couplet, Reward, Feed, Embeded, FullScreen)
//   close UNIT                  AdManager.CloseAd
//   cmp APPID SECRETKEY         ApplicationManager2.OpenCmp
//   h5 URL                      H5GameManager2.Start
//   feedback URL                AdManager.ShowPopupWebView
//   page METHOD JSON            plays the page's side: MGADSDK.MgExchange(METHOD, JSON) on the newest web view
//   scripts                     the scripts the SDK ran on that web view (the SDK calling the page)
//   tap                         taps the ad shown in the newest ad view (the last open popup's child, else the panel's)
//   press N                     presses the newest ad view's N-th button (buttons and toggle buttons from 0, in the XAML's order)
//   answer N                    answers the message dialog now shown with its N-th command (from 0)
//   wait SECONDS
using DaltaNia;
using DaltaNia.Models;
using DaltaNia.Services.Core.Common;
using Microsoft.UI.Xaml.Controls;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Automation.Peers;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Controls.Primitives;
using WinRTAdAdapter;
using XamlTree = Windows.UI.Xaml.Media.VisualTreeHelper;

var root = new Grid();
var adPanel = new Grid { Width = 600, Height = 400 };
root.Children.Add(adPanel);
Window.Current.Content = root;

ApplicationManager2.UnitySetInputEvent += (s, e) => Console.WriteLine($"event UnitySetInputEvent IsOpen={e.IsOpen}");
AdManager.OpenAdEvent += (s, e) => Console.WriteLine("event OpenAdEvent");
AdManager.ClickAdEvent += (s, e) => Console.WriteLine($"event ClickAdEvent unit={e.UnitId} resource={e.ResourceId} material={e.MaterialId} reward={e.RewardId}");
AdManager.CloseAdEvent += (s, e) => Console.WriteLine($"event CloseAdEvent unit={e.UnitId}");
H5GameManager2.NavigationCompletedEvent += (s, e) => Console.WriteLine($"event NavigationCompletedEvent {e}");

void Print(string what, ProcessResult r) =>
    Console.WriteLine($"{what}: ReturnValue={r.ReturnValue} ErrorCode={r.ErrorCode} ErrorMessage={r.ErrorMessage}");

async void PrintWhenDone(string what, Windows.Foundation.IAsyncOperation<ProcessResult> operation) => Print(what, await operation);

IEnumerable<DependencyObject> Tree(DependencyObject element) =>
    new[] { element }.Concat(Enumerable.Range(0, XamlTree.GetChildrenCount(element)).SelectMany(i => Tree(XamlTree.GetChild(element, i))));

WebView2 PageView() => XamlTree.GetOpenPopups(Window.Current).Select(p => (DependencyObject)p.Child).Prepend(root)
    .SelectMany(Tree).OfType<WebView2>().LastOrDefault(w => w.CoreWebView2?.HostObjects.ContainsKey("MGADSDK") == true);

DependencyObject AdView() => XamlTree.GetOpenPopups(Window.Current).LastOrDefault()?.Child ?? adPanel.Children.LastOrDefault();

for (var i = 0; i < args.Length; i++)
{
    switch (args[i])
    {
        case "init":
            Print("Initialize", await ApplicationManager2.Initialize(args[++i], args[++i]));
            Console.WriteLine($"SetupCompletedSuccessfully={ApplicationManager2.SetupCompletedSuccessfully} Token={ApplicationManager2.AccessToken?.Token}");
            break;
        case "ad":
        {
            var type = Enum.Parse<AdType>(args[++i], true);
            var unit = args[++i];
            var media = i + 1 < args.Length && args[i + 1] is "image" or "video" or "web" ? args[++i] : null;
            var options = AdManager.GetDefaultSettingOptions(type, media, "example");
            if (options is FeedAdSettingOptions feed) feed.Container = adPanel;
            if (options is EmbedAdSettingOptions embed) embed.Container = adPanel;
            if (options is CoupletAdSettingOptions couplet && i + 1 < args.Length && args[i + 1] is "left" or "right")
                couplet.CoupletDisplayMode = args[++i] == "left" ? CoupletDisplayMode.LeftOnly : CoupletDisplayMode.RightOnly;
            PrintWhenDone($"ShowAd {type} {unit}", AdManager.ShowAd(unit, type, options));
            break;
        }
        case "close":
            Console.WriteLine($"CloseAd: {AdManager.CloseAd(args[++i])}");
            break;
        case "cmp":
            PrintWhenDone("OpenCmp", ApplicationManager2.OpenCmp(args[++i], args[++i]));
            break;
        case "h5":
            H5GameManager2.Start(args[++i]);
            break;
        case "feedback":
            AdManager.ShowPopupWebView(args[++i]);
            break;
        case "page":
        {
            var method = args[++i];
            var param = args[++i];
            var host = (DispatchObject)PageView()?.CoreWebView2.HostObjects["MGADSDK"];
            Console.WriteLine(host == null ? "page: no web view holds MGADSDK"
                : $"page: MGADSDK.MgExchange({method}) -> \"{host.Invoke("MgExchange", method, param)}\"");
            break;
        }
        case "scripts":
            foreach (var script in PageView()?.ExecutedScripts ?? [])
                Console.WriteLine("script: " + (script.Length > 100 ? script[..100] + "..." : script));
            break;
        case "tap":
        {
            var shown = AdView() is { } view ? Tree(view).OfType<UIElement>().FirstOrDefault(e => e is Image or MediaPlayerElement) : null;
            Console.WriteLine(shown == null ? "tap: no ad shown" : $"tap: {shown.GetType().Name}");
            shown?.Tap();
            break;
        }
        case "press":
        {
            var n = int.Parse(args[++i]);
            var button = AdView() is { } view ? Tree(view).OfType<ButtonBase>().ElementAtOrDefault(n) : null;
            Console.WriteLine($"press {n}: " + (button == null ? "no such button" : button.Visibility == Visibility.Collapsed ? "the button is hidden" : button.GetType().Name));
            if (button is ToggleButton { Visibility: Visibility.Visible } toggle)
                new ToggleButtonAutomationPeer(toggle).Toggle();
            else if (button is Button { Visibility: Visibility.Visible } pressed)
                new ButtonAutomationPeer(pressed).Invoke();
            break;
        }
        case "answer":
        {
            var n = int.Parse(args[++i]);
            var command = Windows.UI.Popups.MessageDialog.Answer(n);
            Console.WriteLine($"answer {n}: " + (command == null ? "no dialog is shown" : command.Label));
            break;
        }
        case "wait":
            await Task.Delay(TimeSpan.FromSeconds(double.Parse(args[++i])));
            break;
        default:
            Console.WriteLine($"unknown command {args[i]}");
            return 1;
    }
}

await Task.Delay(500); // lets the reports that the last command started reach the service
Console.WriteLine($"Token={ApplicationManager2.AccessToken?.Token} open popups: {XamlTree.GetOpenPopups(Window.Current).Count}");
return 0;
