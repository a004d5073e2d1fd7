/*
 * Message pair for signInDriver: the request sends a userName and password, and the reply returns
 * a nullable driver, a locale code and a session token.
 */
using MauiRouteApp.Datatier.Maindefs;

namespace MauiRouteApp.Datatier.Messages;

public class SignInDriverRequest : Request {
	public SignInDriverRequest() : base() {
		Command = Command.signInDriver;
		ResponseType = typeof(SignInDriverResponse);
	}
	public string userName = "";
	public string password = "";
}

public class SignInDriverResponse : Response {
	public SignInDriverResponse() : base() { }
	public Driver? driver;
	public string localeCode = "";
	public string sessionToken = "";
}
