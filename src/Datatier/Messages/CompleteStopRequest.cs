/*
 * Message pair for the completeStop command. The request carries the stop id, completed order item
 * ids, payment amount, kind and reference, signature name, notes and a client timestamp. The reply
 * adds a routeVersion to the notifications, and unset ids and timestamps keep their sentinel
 * defaults.
 */
using MauiRouteApp.Datatier.Maindefs;
using System.Collections.Generic;
using static MauiRouteApp.Datatier.Timezones;

namespace MauiRouteApp.Datatier.Messages;

public class CompleteStopRequest : Request {
	public CompleteStopRequest() : base() {
		Command = Command.completeStop;
		ResponseType = typeof(CompleteStopResponse);
	}
	public long paymentAmount = 0;
	public long clientTimestamp = Utils.TimestampPositiveInfinity;
	public List<string> completedOrderItem_ids = new List<string>();
	public string? notes = "";
	public string paymentReferenceNumber = "";
	public PaymentKind paymentKind = PaymentKind.none;
	public string signatureName = "";
	public string? stop_id = Constants.nullID;//setting default to the null id for cross platform storage
}

public class CompleteStopResponse : NotificationResponse {
	public CompleteStopResponse() : base() { }
	public long routeVersion = 0;
}
