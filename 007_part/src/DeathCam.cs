using UnityEngine;

/// Keeps the third-person death camera out of walls and bodies. In
/// Camera.onPreCull, a spherecast from above the body toward the TPS camera
/// finds the nearest obstruction. It ignores the body's own colliders (via
/// transform.IsChildOf) and any trigger that does not belong to a remote
/// player. If an obstruction is closer than the camera, the camera is moved
/// to just in front of it. In Camera.onPostRender its local position is
/// restored, so the game's own control never sees the moved transform. The
/// pull-in is immediate rather than smoothed.
public static class DeathCam {
    private static bool installed;
    private static Camera moved;
    private static Vector3 keepLocal;

    public static void Install() {
        if (installed) return;
        installed = true;
        Camera.onPreCull += Pre;
        Camera.onPostRender += Post;
        Debug.Log("[ContraRecovery] death camera: kept out of walls and bodies");
    }

    private static void Pre(Camera cam) {
        try {
            if (cam == null || cam.GetComponent<TPSCamera>() == null) return;
            Transform anchor = cam.transform.parent;     // TPSCamera offset holder
            if (anchor == null) return;
            Transform body = anchor.parent != null ? anchor.parent : anchor;
            Vector3 focus = anchor.position + Vector3.up * 1.5f;
            Vector3 camPos = cam.transform.position;
            Vector3 delta = camPos - focus;
            float dist = delta.magnitude;
            if (dist < 0.6f) return;
            Vector3 dir = delta / dist;
            float wanted = dist;
            RaycastHit hit;
            RaycastHit[] hits = Physics.SphereCastAll(
                focus, 0.35f, dir, dist);
            for (int i = 0; i < hits.Length; i++) {
                hit = hits[i];
                if (hit.collider == null) continue;
                if (hit.collider.transform.IsChildOf(body)) continue;
                if (hit.collider.isTrigger &&
                    hit.collider.GetComponentInParent<PlayerRemote>() == null)
                    continue;
                if (hit.distance < wanted) wanted = hit.distance;
            }
            if (wanted >= dist) return;                  // nothing closer
            moved = cam;
            keepLocal = cam.transform.localPosition;
            cam.transform.position = focus + dir * Mathf.Max(0.5f, wanted - 0.3f);
        } catch { }
    }

    // Restore the local position after the camera has rendered, so game
    // code that owns the camera never reads the shoved transform.
    private static void Post(Camera cam) {
        if (cam == null || cam != moved) return;
        try { cam.transform.localPosition = keepLocal; } catch { }
        moved = null;
    }
}
