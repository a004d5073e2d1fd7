/*
 * Base request type: each request gets a new GUID string as requestID when it is built. Setting
 * Command from a subclass constructor also fills the string command with the enum member's name.
 * Fields marked JsonRequestIgnore hold the expected response type and queue state.
 */
using MauiRouteApp.Datatier.Maindefs;

namespace MauiRouteApp.Datatier.Messages;

public class Request {
	public string requestID;
	public string? command;

	private Command _command;
	public Command Command {
		get => _command;
		protected set {
			_command = value;
			command = Enum.GetName(typeof(Command), value);
		}
	}

	public string sessionToken = "";

	[JsonRequestIgnore]
	public Type? ResponseType;
	[JsonRequestIgnore]
	public bool IsQueued = false;
	[JsonRequestIgnore]
	public long QueuedTimestamp = 0;//The timestamp that the request was queued on the mobile

	protected Request() {
		requestID = Guid.NewGuid().ToString();
	}
}

public class FormRequest : Request {}

public class FormRequestFile {
	public string FieldName;
	public string FilePath;
	public string FileName = "";
}
