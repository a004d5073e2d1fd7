// Phone stand-in: the view handler the host gives the Application, Window and Shell (on the phone,
// the platform's handlers). It draws nothing; it carries the MauiContext, whose services are the
// app's own plus what the Android app registers from its platform code (the camera's IImageService).
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Media;
using Microsoft.Maui.Storage;
using MauiRouteApp.Interfaces;

namespace PhoneStandIn;

sealed class StandInHandler : IViewHandler
{
    public StandInHandler(IMauiContext context) => MauiContext = context;

    public IMauiContext MauiContext { get; private set; }
    public IElement VirtualView { get; private set; }
    IView IViewHandler.VirtualView => VirtualView as IView;
    public object PlatformView => null;
    public object ContainerView => null;
    public bool HasContainer { get; set; }
    public void SetMauiContext(IMauiContext mauiContext) => MauiContext = mauiContext;
    public void SetVirtualView(IElement view) => VirtualView = view;
    public void UpdateValue(string property) { }
    public void Invoke(string command, object args = null) { }
    public void DisconnectHandler() => VirtualView = null;
    public Size GetDesiredSize(double widthConstraint, double heightConstraint) => Size.Zero;
    public void PlatformArrange(Rect frame) { }
}

/// <summary>The app's services, plus the device's camera as the app's IImageService.</summary>
sealed class PhoneServices : IServiceProvider, IKeyedServiceProvider
{
    readonly IServiceProvider _app;
    readonly IImageService _camera = new CameraImageService();

    public PhoneServices(IServiceProvider app) => _app = app;

    public object GetService(Type serviceType) =>
        serviceType == typeof(IImageService) ? _camera : _app.GetService(serviceType);

    public object GetKeyedService(Type serviceType, object serviceKey) =>
        (_app as IKeyedServiceProvider)?.GetKeyedService(serviceType, serviceKey);

    public object GetRequiredKeyedService(Type serviceType, object serviceKey) =>
        GetKeyedService(serviceType, serviceKey) ?? throw new InvalidOperationException($"No service for {serviceType} ({serviceKey}).");

    /// <summary>The phone's camera: the picture named by `camera FILE`, or null when none.</summary>
    sealed class CameraImageService : IImageService
    {
        public Task<FileResult> CapturePhotoAsync(MediaPickerOptions options = null) => MediaPicker.Default.CapturePhotoAsync(options);
    }
}
