/// <summary>
/// Int levels ordered Warning, Error, Trace, Info, so comparing the numbers does not rank severity.
/// </summary>
public enum LogLevel : int {
	Warning = 0,
	Error = 1,
	Trace = 2,
	Info = 3
}
