/// <summary>
/// Single callback that receives an NtpResponse.
/// </summary>
public interface INtpListener
{
	void OnNtpResponse(NtpResponse response);
}
