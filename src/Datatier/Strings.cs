/*
 * User-facing and debug text held as compile-time constants, so each value is copied into the code
 * that uses it and a change needs that code rebuilt. Most messages pair a short title with a
 * longer entry named the same plus Desc. Entries that contain {0} are composite format strings and
 * need one argument when formatted, and any literal brace added to them must be doubled.
 */
namespace MauiRouteApp.Datatier;

public static class Strings
{
    /// <summary>
    /// Accept, No and Yes are upper-case, while Approve, Deny, Dismiss, Cancel, Ok and Next are
    /// not; whatever case is stored here is what the user sees.
    /// </summary>
    public const string Accept = "ACCEPT";
    public const string Approve = "Approve";
    public const string Dismiss = "Dismiss";
    /// <summary>
    /// A full sentence that stands alone, unlike the short titles that pair with a Desc entry.
    /// </summary>
    public const string LoginUsernamePasswordCombinationCannotBeFound = "That username/password combination cannot be found.";
    public const string ArriveStopFailed = "Failed To Arrive At Stop";
    public const string Cancel = "Cancel";
    public const string CancelStopFailed = "Cancel Stop Failed";
    public const string CompleteStopFailed = "Failed to Complete Stop";
    public const string ConfirmArrival = "Confirm Arrival";
    /// <summary>
    /// {0} takes the text to insert: with the argument "Main St" it reads "Please confirm that
    /// you've arrived at Main St.".
    /// </summary>
    public const string ConfirmArrivalDesc = "Please confirm that you've arrived at {0}.";
    public const string ConfirmCancelStop = "Confirm Cancel Stop";
    /// <summary>
    /// This Desc entry asks for a reason, the same question GetCancelStopReasonTitle asks.
    /// </summary>
    public const string ConfirmCancelStopDesc = "Required: why are you canceling this stop?";
    public const string ConfirmClearSignature = "Confirm Clear";
    public const string ConfirmClearSignatureDesc = "Are you sure you'd like to clear the signature?";
    public const string ConfirmDelete = "Confirm Deletion";
    public const string ConfirmDeleteDesc = "Are you sure you'd like to delete this photo?";
    public const string ConfirmDeparture = "Confirm Departure";
    /// <summary>
    /// {0} works as in ConfirmArrivalDesc, filling the end of the sentence before the full stop.
    /// </summary>
    public const string ConfirmDepartureDesc = "Please confirm that you'd like to continue to {0}.";
    public const string ConfirmLogout = "Confirm Logout";
    public const string ConfirmLogoutDesc = "Are you sure you'd like to log out?";
    public const string ConfirmPostponeStop = "Confirm Stop Postpone";
    public const string ConfirmPostponeStopDesc = "Are you sure you'd like to postpone this stop until later today?";
    public const string ConfirmUpdateSiteCustomerLatLng = "Confirm Updating of Customer Site Location";
    public const string ConfirmUpdateSiteCustomerLatLngDesc = "Are you sure you'd like to update this customers site location?";
    /// <summary>
    /// Each of the three Debug entries takes one argument. Parse and Response take a millisecond
    /// count, and Payload takes the request payload, which shows between single quotes.
    /// </summary>
    public const string DebugMakerequestParse = "MakeRequest ~ Parse: Took {0} Milliseconds";
    public const string DebugMakerequestPayload = "MakeRequest ~ Request: Payload '{0}'";
    public const string DebugMakerequestResponse = "MakeRequest ~ Response: Took {0} Milliseconds";
    public const string DepartStopFailed = "Failed To Depart Stop";
    public const string Deny = "Deny";
    public const string EndRouteFailed = "Failed To End Route";
    public const string EnterServerAddress = "Enter Server Address";
    public const string Error = "Error";
    public const string FailedToAddMapPins = "Failed to add one or more stops to the map.";
    public const string FailedToCheckForRouteUpdates = "Failed To Check For Route Updates";
    public const string FailedToOpenAppStore = "Failed To Open App Store";
    public const string FailedToOpenMap = "Failed To Open Map";
    public const string FailedToOpenMapDesc = "Please ensure you have Google Maps installed.";
    public const string FailedToOpenPlayStore = "Failed To Open Play Store";
    public const string FailedToTakePhoto = "Failed To Take Photo";
    public const string GetCancelStopReasonTitle = "Why are you canceling this stop?";
    public const string GetPostponeStopReasonTitle = "Why are you postponing this stop?";
    public const string GetRouteFailed = "Failed To Get Route";
    public const string GetUpdatedRouteFailed = "Failed To Get Updated Route";
    public const string HasNoUnsyncedChanges = "All Changes Synced";
    public const string HasNoUnsyncedChangesDesc = "No changes to sync.";
    public const string HasUnsyncedChanges = "Unsynced Changes";
    /// <summary>
    /// {0} takes the count: with 3 it reads "You currently have 3 unsynced change(s)." The "(s)"
    /// covers both singular and plural with one string.
    /// </summary>
    public const string HasUnsyncedChangesDesc = "You currently have {0} unsynced change(s). The change(s) will be synced once a WiFi or Cell Network connection has been established.";
    public const string InvalidCancelStopReason = "Invalid Cancel Reason";
    public const string InvalidCancelStopReasonDesc = "Please provide a valid cancel reason.";
    public const string InvalidPostponeStopReason = "Invalid Postpone Reason";
    public const string InvalidPostponeStopReasonDesc = "Please provide a valid postpone reason.";
    public const string InvalidServerAddress = "Invalid Server Address";
    public const string InvalidServerAddressDesc = "Please enter a valid server address.";
    public const string LocationDisabled = "Location Disabled";
    /// <summary>
    /// A long explanatory body with no placeholders, so it can be shown without formatting.
    /// </summary>
    public const string LocationDisabledDesc = "To use the map, you must give us access to your location. Jump to settings? You will need to restart the app after enabling this.";
    public const string LocationRequired = "Location Required";
    public const string LocationRequiredDesc = "CylaTro collects location data to enable managers, dispatchers, and sales staff to track the progress of part deliveries as you progress along your route, even when the app is closed or not in use.";
    public const string LocationUpdateFailed = "Location Update Failed";
    public const string LocationUpdateFailedDesc = "Failed to update location, please sure you have location enabled and that you've started your route.";
    public const string LoginFailed = "Login Failed";
    public const string No = "NO";
    public const string NoCamera = "No Camera.";
    public const string NoCameraDesc = "No Camera Available.";
    public const string NoConnection = "Unable to connect to remote host, please check your internet connection.";
    public const string NoPhoto = "No Photo.";
    public const string NoPhotoDesc = "Please take a photo.";
    public const string Ok = "OK";
    public const string Next = "Next";
    public const string PermissionDenied = "Permission Denied.";
    public const string PermissionDeniedPhotos = "Unable to take photos.";
    public const string PhotoDeleteFailed = "Photo Delete Failed";
    public const string PhotoUploadFailed = "Photo Upload Failed";
    public const string PostponeStopFailed = "Postpone Stop Failed";
    public const string ReturningDriver = "Returning Driver";
    /// <summary>
    /// {0} takes the name to confirm, which ends up right before the question mark.
    /// </summary>
    public const string ReturningDriverDesc = "Welcome back, are you {0}?";
    public const string RouteAlreadyFinished = "Route Already Finished";
    public const string RouteAlreadyFinishedDesc = "Error: This route has already been completed.";
    public const string RouteFinished = "Route Finished";
    /// <summary>
    /// Only a message; nothing here performs the logout that it announces.
    /// </summary>
    public const string RouteFinishedDesc = "You will now be logged out.";
    public const string SelectPaymentType = "Select Payment Type";
    public const string SelectPaymentTypeDesc = "You must select a payment type before you can input an amount collected.";
    public const string ShareLocation = "Share Location?";
    public const string SignatureUploadFailed = "Failed to upload signature";
    public const string StartRouteFailed = "Failed To Start Route";
    public const string StopOptionsCancelStop = "Cancel Stop";
    public const string StopOptionsPostponeStop = "Postpone Stop Until Later Today";
    public const string StopOptionsTitle = "Additional Stop Options";
    public const string StopOptionsUpdateSiteCustomerLatLng = "Update Customer Site Location";
    public const string UncancelStopFailed = "Uncancel Stop Failed";
    public const string UnfinishedRoute = "Unfinished Route";
    /// <summary>
    /// None of the Desc entries from here to the end have placeholders, so they are shown as
    /// stored.
    /// </summary>
    public const string UnfinishedRouteDesc = "You have stops to go back to. Mark them cancelled if you're unable to go to them today.";
    public const string UpdatedRoute = "Updated Route";
    public const string UpdatedRouteDesc = "Updates have been made to your route on the server. The screen will now update accordingly.";
    /// <summary>
    /// Variants of UpdatedRouteDesc for two moments, ending the route and heading to a stop, each
    /// adding what the user must do next.
    /// </summary>
    public const string UpdatedRouteWhenEndingRouteDesc = "Updates have been made to your route on the server. You will need to complete or cancel new stops before arriving at home.";
    public const string UpdatedRouteWhenHeadingToStopDesc = "Updates have been made to your route on the server. Please review your updated list before heading to your next stop.";
    public const string UpdateSiteCustomerLatLngFailed = "Failed To Update Customer Sites Location";
    public const string Warning = "Warning";
    public const string Yes = "YES";
}
