/// <summary>
/// Single logging call that takes a level, a format message and arguments.
/// </summary>
public interface ILogger {
	void WriteNet(LogLevel level, string message, params object[] args);
}
