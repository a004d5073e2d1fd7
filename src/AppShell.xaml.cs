/*
 * Builds the app's Shell, forcing the light theme and registering route names for pages that are
 * reached by pushed navigation rather than through shell items.
 */
namespace MauiRouteApp
{
    public partial class AppShell : Shell
    {
        public AppShell()
        {
            // This is set before InitializeComponent so the light theme already applies when the
            // XAML content is first created.
            Application.Current.UserAppTheme = AppTheme.Light;

            // Initialize the component
            InitializeComponent();

            // Register the navigation routes
            Routing.RegisterRoute("LoginForm", typeof(Views.LoginForm));
            // Shell creates a fresh instance of the mapped page type each time navigation reaches
            // one of these routes.
            Routing.RegisterRoute("routeSummaryForm", typeof(Views.RouteSummaryForm));
            Routing.RegisterRoute("RouteDetailsForm", typeof(Views.RouteDetailsForm));
            Routing.RegisterRoute("StopDetailsForm", typeof(Views.StopDetailsForm));
            Routing.RegisterRoute("DestinationForm", typeof(Views.DestinationForm));
            Routing.RegisterRoute("SignatureForm", typeof(Views.SignatureForm));
            Routing.RegisterRoute("ImageGalleryForm", typeof(Views.ImageGalleryForm));
        }
    }
}
