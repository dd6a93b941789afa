/*
 * Exception for failed authentication. The message constructor looks up a ban-notice type by name
 * and, if it is found, calls its static ShowFromMessage with the server message.
 */
using UnityEngine;

public class AuthException : UnityEngine.UnityException {
    public const short INCORRECT_AUTH = 1;

    public AuthException() {
    }

    public AuthException(string ServerMessage) : base(ServerMessage) {
        System.Type notice = CCNetcodeRuntime.Game.Loaded("CCBanNoticeRuntime.BanNotice", "CCBanNotice.Runtime");
        if (notice != null) notice.GetMethod("ShowFromMessage").Invoke(null, new object[] { ServerMessage });
    }

    public AuthException(string ServerMessage, UnityEngine.UnityException innerException) : base(ServerMessage, innerException) { }
}
