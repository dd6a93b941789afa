/*
 * Every physics step, at most once per scan interval of network time, measures the local player's
 * distance to this zone's centre and keeps track of whether the player is inside. Only changes
 * between inside and outside go to the server, through SendControlPointEvent, which sends the
 * point id and an enter or leave flag. The zone is a vertical cylinder with radius touchDistance
 * and half-height verticalTolerance, and it is measured between bounds centres. OnDrawGizmos draws
 * the box around that cylinder.
 */
using System.Collections;
using UnityEngine;

public class ControlPointProximity : MonoBehaviour
{
	/// <summary>
	/// Last state sent to the server; a scan sends an event only when its result differs from this
	/// value.
	/// </summary>
	private bool isInside = false;
	/// <summary>
	/// Network time of the next allowed scan, in the same units as get_time; zero forces the first
	/// scan.
	/// </summary>
	private long nextScanTime = 0L;

	[Header("Control Point Config")]
	public int pointId = 1;
	/// <summary>
	/// Radius of the zone on the XZ plane.
	/// </summary>
	public float touchDistance = 6.0f;
	/// <summary>
	/// Largest allowed height gap between the two centres, whether the player is above or below.
	/// </summary>
	public float verticalTolerance = 7.2f;
	public long scanIntervalMs = 70L;

	[Header("Debug Draw")]
	public bool debugDraw = true;
	public Color debugColor = new Color(0f, 0.6f, 1f, 0.35f);

	private long get_time()
	{
		return TimeManager.get_Instance().get_NetworkTime();
	}

	/// <summary>
	/// With no local player the team falls back to 0. Payload key 61 holds the point id as a short,
	/// and key 1 holds 1 for enter and 0 for leave.
	/// </summary>
	private void SendControlPointEvent(bool entering, float horizontalDistance, float verticalDistance)
	{
		int teamValue;
		if (PlayerManager.get_Instance().LocalPlayer != null)
		{
			teamValue = PlayerManager.get_Instance().LocalPlayer.get_Team();
		}
		else
		{
			teamValue = 0;
		}
		int team = teamValue;
		Hashtable payload = new Hashtable();
		payload[(byte)61] = (short)this.pointId;
		payload[(byte)1] = (byte)((!entering) ? 0 : 1);
		PlayerManager.get_Instance().SendEnterBaseRequest(team, payload);
		Debug.Log(string.Format(扸.恖, ((!entering) ? 扸.恘 : 扸.恗), this.pointId, team, horizontalDistance, verticalDistance));
	}

	private void FixedUpdate()
	{
		// Example: a scan at time 1000 sets the next scan to 1070, so steps at 1050 and 1070
		// return here and a step at 1071 scans again.
		if (this.nextScanTime >= this.get_time() && this.nextScanTime != 0L)
		{
			return;
		}
		this.nextScanTime = this.get_time() + this.scanIntervalMs;
		CombatPlayer player = PlayerManager.get_Instance().LocalPlayer;
		// With no local player isInside stays unchanged, so no leave event is sent.
		if (player == null)
		{
			return;
		}
		Vector3 playerCenter = player.transform.position;
		// The controller's bounds centre is used when one exists, in place of the transform
		// position.
		CharacterController controller = player.GetComponent<CharacterController>();
		if (controller != null)
		{
			Bounds controllerBounds = controller.bounds;
			playerCenter = controllerBounds.center;
		}
		Vector3 pointCenter = this.transform.position;
		// The first Renderer on this object or its children gives the zone centre.
		Renderer pointRenderer = this.GetComponentInChildren<Renderer>();
		if (pointRenderer != null)
		{
			Bounds rendererBounds = pointRenderer.bounds;
			pointCenter = rendererBounds.center;
		}
		Vector3 offset = playerCenter - pointCenter;
		float horizontalDistance;
		Vector2 horizontal = new Vector2(offset.x, offset.z);
		horizontalDistance = horizontal.magnitude;
		float verticalDistance = Mathf.Abs(offset.y);
		// Example: an offset of (3, 5, 4) gives a horizontal distance of 5, which is at most 6,
		// and a vertical distance of 5, which is at most 7.2, so the player is inside with the
		// defaults.
		bool inside = horizontalDistance <= this.touchDistance && verticalDistance <= this.verticalTolerance;
		if (inside && !this.isInside)
		{
			this.isInside = true;
			this.SendControlPointEvent(true, horizontalDistance, verticalDistance);
		}
		else if (!inside && this.isInside)
		{
			this.isInside = false;
			this.SendControlPointEvent(false, horizontalDistance, verticalDistance);
		}
	}

	private void OnDrawGizmos()
	{
		if (!this.debugDraw)
		{
			return;
		}
		Vector3 center = base.transform.position;
		Renderer pointRenderer = this.GetComponentInChildren<Renderer>();
		if (pointRenderer != null)
		{
			Bounds bounds = pointRenderer.bounds;
			center = bounds.center;
		}
		// Full sizes are double the half-extents, for example 12 × 14.4 × 12 with the defaults.
		Vector3 size = new Vector3(this.touchDistance * 2f, this.verticalTolerance * 2f, this.touchDistance * 2f);
		Color previousColor = Gizmos.color;
		// A faint fill at alpha 0.15 is drawn first, then an outline at debugColor's own alpha.
		Gizmos.color = new Color(this.debugColor.r, this.debugColor.g, this.debugColor.b, 0.15f);
		Gizmos.DrawCube(center, size);
		Gizmos.color = this.debugColor;
		Gizmos.DrawWireCube(center, size);
		// Restores the gizmo colour so that later gizmo drawing is not tinted.
		Gizmos.color = previousColor;
	}
}
