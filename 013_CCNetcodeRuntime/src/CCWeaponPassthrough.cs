/*
 * Wraps weapon raycasts and sphere casts so that, when friendly fire is off, shots go through
 * allied players' bodies and land on whatever lies behind them. When no passthrough can apply, a
 * single-hit cast is used. Otherwise every hit along the cast is gathered, sorted by distance, and
 * the nearest one that is not skipped is returned. A hit is skipped if it is a teammate of the
 * given shooter, or, during active combat, a teammate of the local player close to the local
 * viewpoint. The local player, the friendly-fire setting and the nearby-teammate test are each
 * cached once per frame in static fields, read from PlayerManager first and LocalPlayerManager
 * second.
 */
using System;
using UnityEngine;

public static class CCWeaponPassthrough {
    private const float AllyRadiusMargin = 2.8f;

    private static CombatPlayer _cachedLocalPlayer;
    private static bool _friendlyFireCache;
    private static bool _hasNearbyTeammateCache;

    public static float ExtraDamageRange = 40f;

    /// <summary>
    /// Frame stamps start at -1, which Time.frameCount never equals, so the first call to each
    /// cached getter always recomputes.
    /// </summary>
    private static int _localPlayerFrame = -1;
    private static int _friendlyFireFrame = -1;
    private static int _nearbyTeammateFrame = -1;

    /// <summary>
    /// Compares squared lengths to avoid a square root, after widening the radius by 2.8. For
    /// example, radius 3 gives r = 5.8 and r² = 33.64, so a target 5 units away (25) is inside.
    /// </summary>
    private static bool IsWithinRadiusSqr(Vector3 from, Vector3 to, float radius) {
        float r = radius + 2.8f;
        return (to - from).sqrMagnitude <= r * r;
    }

    private static bool TryPickHit(RaycastHit[] hits, bool activeCombat, CombatPlayer shooter, out RaycastHit outHit) {
        outHit = default(RaycastHit);
        if (hits == null || hits.Length == 0) {
            return false;
        }
        // Sorting in place by distance makes the loop below return the nearest hit that survives
        // the skip rules.
        Array.Sort(hits, (RaycastHit a, RaycastHit b) => a.distance.CompareTo(b.distance));
        for (int i = 0; i < hits.Length; i++) {
            CombatPlayer hitPlayer = CombatPlayerFromHit(hits[i]);
            if (ShouldSkipHit(hitPlayer, hits[i].point, activeCombat, shooter)) {
                continue;
            }
            outHit = hits[i];
            return true;
        }
        // Reached when every hit was a skipped ally. The cast then reports no hit even though
        // colliders were struck, and outHit stays default.
        return false;
    }

    /// <summary>
    /// Team 0 and negative teams count as no team, so such players are never teammates. Two players
    /// on team 0 give false, while two on team 2 give true.
    /// </summary>
    private static bool AreTeammates(CombatPlayer viewer, CombatPlayer target) {
        if (viewer == null || target == null) {
            return false;
        }
        if (viewer.Team < 0 || target.Team < 0) {
            return false;
        }
        if (viewer.Team == 0 || target.Team == 0) {
            return false;
        }
        return viewer.Team == target.Team;
    }

    /// <summary>
    /// A player never passes through their own shots, and no one passes through anyone while
    /// friendly fire is on.
    /// </summary>
    public static bool ShouldPassthroughTeammateOfShooter(CombatPlayer target, CombatPlayer shooter) {
        if (target == null || shooter == null || target == shooter) {
            return false;
        }
        if (IsFriendlyFireEnabled()) {
            return false;
        }
        return AreTeammates(shooter, target);
    }

    /// <summary>
    /// With a shooter, the all-hits path is always taken and ShouldSkipHit decides per hit. Without
    /// one, it is taken only in active combat with friendly fire off and a teammate near the local
    /// viewpoint. Otherwise the cheaper single-hit cast is enough.
    /// </summary>
    private static bool NeedsPassthrough(bool activeCombat, CombatPlayer shooter) {
        if (shooter != null) {
            return true;
        }
        if (!activeCombat) {
            return false;
        }
        if (IsFriendlyFireEnabled()) {
            return false;
        }
        return HasNearbyTeammateThisFrame();
    }

    private static bool ShouldSkipHit(CombatPlayer hitPlayer, Vector3 hitPoint, bool activeCombat, CombatPlayer shooter) {
        // Hits without a CombatPlayer, such as level geometry, are never skipped, so they still
        // block the shot.
        if (hitPlayer == null) {
            return false;
        }
        if (activeCombat && ShouldPassthroughAllyBodyForLocalShooter(hitPlayer, hitPoint)) {
            return true;
        }
        if (shooter != null && ShouldPassthroughTeammateOfShooter(hitPlayer, shooter)) {
            return true;
        }
        return false;
    }

    public static bool Raycast(Ray ray, out RaycastHit hit, float distance, int layerMask, bool activeCombat) {
        return Raycast(ray, out hit, distance, layerMask, activeCombat, null);
    }

    public static bool Raycast(Ray ray, out RaycastHit hit, float distance, int layerMask, bool activeCombat, CombatPlayer shooter) {
        // The out parameter must be assigned before either branch returns.
        hit = default(RaycastHit);
        if (!NeedsPassthrough(activeCombat, shooter)) {
            return Physics.Raycast(ray, out hit, distance, layerMask);
        }
        RaycastHit[] hits = Physics.RaycastAll(ray, distance, layerMask);
        return TryPickHit(hits, activeCombat, shooter, out hit);
    }

    /// <summary>
    /// Behaves exactly like the five-argument Raycast overload.
    /// </summary>
    public static bool RaycastLegacy(Ray ray, out RaycastHit hit, float distance, int layerMask, bool activeCombat) {
        return Raycast(ray, out hit, distance, layerMask, activeCombat, null);
    }

    public static bool SphereCast(Ray ray, float radius, out RaycastHit hit, float maxDistance, int layerMask, bool activeCombat) {
        return SphereCast(ray, radius, out hit, maxDistance, layerMask, activeCombat, null);
    }

    public static bool SphereCast(Ray ray, float radius, out RaycastHit hit, float maxDistance, int layerMask, bool activeCombat, CombatPlayer shooter) {
        hit = default(RaycastHit);
        if (!NeedsPassthrough(activeCombat, shooter)) {
            // Single-hit sweep, used when no ally could need to be ignored.
            return CCNetcodeRuntime.Weapon.Sweep(ray, radius, out hit, maxDistance, layerMask);
        }
        RaycastHit[] hits = CCNetcodeRuntime.Weapon.SweepAll(ray, radius, maxDistance, layerMask);
        return TryPickHit(hits, activeCombat, shooter, out hit);
    }

    /// <summary>
    /// Behaves exactly like the six-argument SphereCast overload.
    /// </summary>
    public static bool SphereCastLegacy(Ray ray, float radius, out RaycastHit hit, float maxDistance, int layerMask, bool activeCombat) {
        return SphereCast(ray, radius, out hit, maxDistance, layerMask, activeCombat, null);
    }

    /// <summary>
    /// Uses the camera position when one exists, else a point 1.65 units above the player's
    /// transform. A null player yields the origin.
    /// </summary>
    public static Vector3 GetLocalViewpoint(CombatPlayer localPlayer) {
        if (localPlayer == null) {
            return Vector3.zero;
        }
        if (localPlayer.Camera != null) {
            return localPlayer.Camera.transform.position;
        }
        return localPlayer.transform.position + Vector3.up * 1.65f;
    }

    public static bool ShouldPassthroughAllyBodyForLocalShooter(CombatPlayer allyHit, Vector3 hitPoint) {
        if (allyHit == null) {
            return false;
        }
        CombatPlayer local = GetLocalPlayer();
        if (local == null || allyHit == local) {
            return false;
        }
        if (IsFriendlyFireEnabled()) {
            return false;
        }
        if (!AreTeammates(local, allyHit)) {
            return false;
        }
        // The ally is skipped if their body is within the team radius plus the 2.8 margin of the
        // viewpoint, or if the hit point itself is within the bare radius. With radius 2, an ally
        // 4.5 away qualifies (limit 4.8). An ally 6 away qualifies only if the hit lands within 2
        // of the viewpoint.
        Vector3 viewpos = GetLocalViewpoint(local);
        float radius = CCNetcodeRuntime.Teams.Radius();
        if (IsWithinRadiusSqr(viewpos, allyHit.transform.position, radius)) {
            return true;
        }
        return (hitPoint - viewpos).sqrMagnitude <= radius * radius;
    }

    /// <summary>
    /// Resolves the local player once per frame, preferring PlayerManager and falling back to
    /// LocalPlayerManager. A null result is also cached for the rest of the frame.
    /// </summary>
    public static CombatPlayer GetLocalPlayer() {
        int frame = Time.frameCount;
        if (frame == _localPlayerFrame) {
            return _cachedLocalPlayer;
        }
        _localPlayerFrame = frame;
        _cachedLocalPlayer = null;
        if (PlayerManager.Instance != null && PlayerManager.Instance.LocalPlayer != null) {
            _cachedLocalPlayer = PlayerManager.Instance.LocalPlayer;
        } else if (LocalPlayerManager.Instance != null && LocalPlayerManager.Instance.LocalPlayer != null) {
            _cachedLocalPlayer = LocalPlayerManager.Instance.LocalPlayer;
        }
        return _cachedLocalPlayer;
    }

    public static bool HasNearbyTeammateThisFrame() {
        int frame = Time.frameCount;
        if (frame == _nearbyTeammateFrame) {
            return _hasNearbyTeammateCache;
        }
        // The frame is stamped before any early return, so when there is no local player or
        // friendly fire is on, later calls in the same frame also get false.
        _nearbyTeammateFrame = frame;
        _hasNearbyTeammateCache = false;
        CombatPlayer local = GetLocalPlayer();
        if (local == null || IsFriendlyFireEnabled()) {
            return false;
        }
        Vector3 origin = GetLocalViewpoint(local);
        // Uses the same 2.8 margin as IsWithinRadiusSqr, measured from the viewpoint to each
        // teammate's transform. Dead players are ignored.
        float radius = CCNetcodeRuntime.Teams.Radius() + 2.8f;
        float r2 = radius * radius;
        if (PlayerManager.Instance != null) {
            foreach (CombatPlayer p in PlayerManager.Instance.Players.Values) {
                if (p == null || p == local || p.IsDead || !AreTeammates(local, p)) {
                    continue;
                }
                Vector3 toP = p.transform.position - origin;
                if (toP.sqrMagnitude <= r2) {
                    _hasNearbyTeammateCache = true;
                    return true;
                }
            }
        } else if (LocalPlayerManager.Instance != null) {
            foreach (CombatPlayer p in LocalPlayerManager.Instance.Players.Values) {
                if (p == null || p == local || p.IsDead || !AreTeammates(local, p)) {
                    continue;
                }
                if ((p.transform.position - origin).sqrMagnitude <= r2) {
                    _hasNearbyTeammateCache = true;
                    return true;
                }
            }
        }
        return _hasNearbyTeammateCache;
    }

    public static CombatPlayer CombatPlayerFromHit(RaycastHit hit) {
        if (hit.transform == null) {
            return null;
        }
        // Searching parents lets hits on a player's child colliders resolve to the owning
        // CombatPlayer.
        return hit.transform.GetComponentInParent<CombatPlayer>();
    }

    public static bool IsFriendlyFireEnabled() {
        int frame = Time.frameCount;
        if (frame == _friendlyFireFrame) {
            return _friendlyFireCache;
        }
        _friendlyFireFrame = frame;
        // Friendly fire counts as off when neither manager provides room settings.
        _friendlyFireCache = false;
        if (PlayerManager.Instance != null && PlayerManager.Instance.RoomSettings != null) {
            _friendlyFireCache = PlayerManager.Instance.RoomSettings.FriendlyFire;
        } else if (LocalPlayerManager.Instance != null && LocalPlayerManager.Instance.RoomSettings != null) {
            _friendlyFireCache = LocalPlayerManager.Instance.RoomSettings.FriendlyFire;
        }
        return _friendlyFireCache;
    }
}
