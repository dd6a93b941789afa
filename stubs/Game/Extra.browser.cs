// Stands in for the game pieces the battle browser runtime (009) and the weapon transport runtime (005) reach and the rest
// of the game stand-in does not hold: the battle's spectator keys (a guest's go to 009 first), a remote player's
// third-person camera, and the live weapon's spawn-block constructor and balance getters.
using System.Collections;
using UnityEngine;

public partial class PlayerManager
{
    // While the local player is out of play, fire looks through the next player's eyes and jump frees the camera. A
    // guest's keys go to the battle browser runtime, which handles them; the game's own spectating is not stood in.
    void Update()
    {
        int action = Input.GetKeyDown(ls.cxw) ? 1 : Input.GetKeyDown(ls.cxl) ? 2 : 0;
        if (action != 0 && LocalPlayer != null && LocalPlayer.IsDead) DaldaRix.Runtime.TryHandleGuestCameraInput(this, action);
    }
}

public partial class PlayerRemote
{
    // The remote player's third-person camera, off until a spectator looks through it.
    void Start()
    {
        TPSCamera = new GameObject("TPSCamera").AddComponent<Camera>();
        TPSCamera.transform.SetParent(transform, false);
        TPSCamera.enabled = false;
        CombatPlayer player = GetComponent<CombatPlayer>();
        if (player != null) player.PlayerRemote = this;
    }
}
