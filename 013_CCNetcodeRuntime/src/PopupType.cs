/*
 * Popup kinds numbered 1 to 4 in declaration order, so 0 has no name.
 */
using UnityEngine;

public enum PopupType
{
	OptionPopup = 1,
	NotificationPopup,
	LoadingMapPopup,
	SetNamePopup
}
