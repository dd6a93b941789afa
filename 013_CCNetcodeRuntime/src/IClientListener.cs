/// <summary>
/// Callback contract that receives debug messages tagged with a LogLevel2, operation responses,
/// ConnectionStatusCode changes and events.
/// </summary>
public interface IClientListener
{
	void DebugReturn(LogLevel2 debugLevel, string message);

	void OnOperationResponse(OperationResponse operationResponse);

	void OnStatusChanged(ConnectionStatusCode statusCode);

	void OnEvent(EventData photonEvent);
}
