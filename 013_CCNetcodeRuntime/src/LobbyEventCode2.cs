/*
 * Lobby event codes with explicit byte values that do not follow one another, from 75 up to 255
 * for LobbyJoined.
 */
using UnityEngine;

public enum LobbyEventCode2 : byte
{
	LobbyJoined = 255,
	ServerConnectionError = 82,
	ServerList = 223,
	Disconnect = 104,
	UserCloneAlert = 75
}
