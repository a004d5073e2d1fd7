/*
 * An enum of command names with implicit values 0 to 18 in declaration order; inserting a member
 * renumbers every member after it.
 */
namespace MauiRouteApp.Datatier;

public enum Command
{
    arriveStop,
    cancelStop,
    completeStop,
    deleteOrderItemPhotos,
    endRoute,
    getRoute,
    getRouteForDriver,
    getRouteForDriverAsArray,
    getRouteVersion,
    getSystemSettings,
    headToStop,
    signInDriver,
    startRoute,
    submitTrackPoints,
    postponeStop,
    uncancelStop,
    updateSiteCustomerLatLng,
    uploadOrderItemPhoto,
    uploadStopCompleteSignature
}
