/*
 * Four transfer states numbered 0 to 3 in declaration order, with None as the default.
 */
using UnityEngine;

public enum TransferState
{
	None,
	InitTransfer,
	PermaTransfer,
	PermaLocked
}
