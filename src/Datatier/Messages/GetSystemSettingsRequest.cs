using MauiRouteApp.Datatier.Maindefs;

namespace MauiRouteApp.Datatier.Messages;

public class GetSystemSettingsRequest : Request {
	public GetSystemSettingsRequest() : base() {
		Command = Command.getSystemSettings;
		ResponseType = typeof(GetSystemSettingsResponse);
	}
	//This controls what shipping companies the driver gets available to choose from
	public List<string> shippingCompanyIDs = new List<string>();
}

public class GetSystemSettingsResponse : Response {
	public GetSystemSettingsResponse() : base() { }
	/// <summary>
	/// Starts as a fresh object, so it is never null even when the server omits it.
	/// </summary>
	public SystemSettings systemSettings = new SystemSettings();
}
