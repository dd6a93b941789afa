using UnityEngine;
using CCBanNoticeRuntime;

public class AuthException : UnityEngine.UnityException {
    public const short INCORRECT_AUTH = 1;

    public AuthException() {
    }

    public AuthException(string ServerMessage) : base(ServerMessage) {
        BanNotice.ShowFromMessage(ServerMessage);
    }

    public AuthException(string ServerMessage, UnityEngine.UnityException innerException) : base(ServerMessage, innerException) { }
}
