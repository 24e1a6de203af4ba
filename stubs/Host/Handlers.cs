// Host stand-in for the MAUI platform: the least of a platform's handlers. The window, the application
// and the window's root page get a handler carrying the MauiContext (whose services hold the dialog
// delegates and the print service), which is what MAUI needs to subscribe the window's AlertManager and
// platform-enable pages.
// A web view gets one too, so that its script calls are answered (with nothing: no page is shown).
// And the named font sizes ("Medium") that a platform registers with the DependencyService.
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Graphics;

namespace Host;

/// <summary>A handler with no platform view behind it beyond a name.</summary>
internal sealed class HostHandler(IMauiContext context, string platformView, Action<string, object?>? onInvoke = null)
    : IViewHandler
{
    public object? PlatformView => platformView;
    public object? ContainerView => null;
    public bool HasContainer { get; set; }
    public IElement? VirtualView { get; private set; }
    IView? IViewHandler.VirtualView => VirtualView as IView;
    public IMauiContext? MauiContext { get; private set; } = context;

    public void SetMauiContext(IMauiContext mauiContext) => MauiContext = mauiContext;

    public void SetVirtualView(IElement view)
    {
        VirtualView = view;
        if (view.Handler != this) view.Handler = this;
    }

    public void UpdateValue(string property) { }
    public void Invoke(string command, object? args = null) => onInvoke?.Invoke(command, args);

    public void DisconnectHandler()
    {
        if (VirtualView is { } view && view.Handler == this) view.Handler = null;
        VirtualView = null;
    }

    public Size GetDesiredSize(double widthConstraint, double heightConstraint) =>
        new(double.IsInfinity(widthConstraint) ? 0 : widthConstraint, double.IsInfinity(heightConstraint) ? 0 : heightConstraint);

    public void PlatformArrange(Rect frame) { }
}

/// <summary>The app's services plus the platform's: the dialog delegates under MAUI's keys, and the print service.</summary>
internal sealed class HostServices(IServiceProvider inner) : IServiceProvider, IKeyedServiceProvider
{
    private static readonly Func<Page, AlertArguments, Task<bool>> s_alert = Dialogs.Alert;
    private static readonly Func<Page, ActionSheetArguments, Task<string>> s_actionSheet = Dialogs.ActionSheet;
    private static readonly Func<Page, PromptArguments, Task<string>> s_prompt = Dialogs.Prompt;

    public object? GetService(Type serviceType) =>
        serviceType == typeof(Eureka.Services.IPrintService) ? HostPrintService.Instance : inner.GetService(serviceType);

    public object? GetKeyedService(Type serviceType, object? serviceKey) =>
        Platform(serviceType, serviceKey) ?? (inner as IKeyedServiceProvider)?.GetKeyedService(serviceType, serviceKey);

    public object GetRequiredKeyedService(Type serviceType, object? serviceKey) =>
        Platform(serviceType, serviceKey) ?? inner.GetRequiredKeyedService(serviceType, serviceKey);

    private static object? Platform(Type type, object? key) => key switch
    {
        Dialogs.AlertKey when type == s_alert.GetType() => s_alert,
        Dialogs.ActionSheetKey when type == s_actionSheet.GetType() => s_actionSheet,
        Dialogs.PromptKey when type == s_prompt.GetType() => s_prompt,
        _ => null
    };
}

/// <summary>The named font sizes as MAUI's Windows platform maps them (WinUI's theme font size is 14).</summary>
internal sealed class WindowsNamedFontSizes : IFontNamedSizeService
{
    public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) => size switch
    {
        NamedSize.Default or NamedSize.Body => 14,
        NamedSize.Micro => 15.667,
        NamedSize.Small => 18.667,
        NamedSize.Medium => 22.667,
        NamedSize.Large => 32,
        NamedSize.Caption => 12,
        NamedSize.Header => 46,
        NamedSize.Subtitle => 20,
        NamedSize.Title => 24,
        _ => throw new ArgumentOutOfRangeException(nameof(size)),
    };
}
