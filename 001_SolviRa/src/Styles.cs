/*
 * Bundles ten GUIStyle fields into one object; nothing here assigns them, so each starts null.
 */
using UnityEngine;

namespace SolviRa {
  /// <summary>The screen's GUIStyle set.</summary>
  internal sealed class Styles {
    internal GUIStyle empty, action, primary, number, small, accent, card, cardText, cardSmall, cardNumber;
  }
}
