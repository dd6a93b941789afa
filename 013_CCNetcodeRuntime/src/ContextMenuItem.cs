/// <summary>
/// Context menu entries numbered 1 to 9 in declaration order, so 0 has no name.
/// </summary>
public enum ContextMenuItem : byte
{
	DD_MNU_ADD_FRIEND = 1,
	DD_MNU_PRIVATE_CHAT,
	DD_MNU_SEND_MAIL,
	DD_MNU_JOIN_GAME,
	DD_MNU_INVITE_CLAN,
	DD_MNU_REMOVE_FRIEND,
	DD_MNU_DECLINE_FRIEND,
	DD_MNU_CONFIRM_FRIEND,
	DD_MNU_CHAT
}
