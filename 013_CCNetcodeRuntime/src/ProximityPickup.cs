/*
 * Checks at a fixed interval whether the local player has reached this item and, while in range,
 * sends a request carrying the item's type, id and level. Init or Configure stores those values
 * and starts the activation delay. FixedUpdate then waits for activation, throttles scans, tests a
 * horizontal radius and a vertical band between the two centers, and spaces out repeat requests by
 * the cooldown.
 */
using System.Collections;
using UnityEngine;

public class ProximityPickup : MonoBehaviour
{
	private void FixedUpdate()
	{
		// An activationTime of 0 means the item was never launched, so it is live at once. Once
		// isActive is set it is never reset.
		if (this.time >= this.activationTime || this.activationTime == 0L)
		{
			this.isActive = true;
		}
		if (!this.isActive)
		{
			return;
		}
		// The first scan runs immediately. With a 50 ms interval, a scan at 1000 blocks further
		// scans until the time passes 1050.
		if (this.nextScanTime >= this.time && this.nextScanTime != 0L)
		{
			return;
		}
		this.nextScanTime = this.time + this.scanIntervalMs;
		CombatPlayer localPlayer = PlayerManager.Instance.LocalPlayer;
		if (localPlayer == null)
		{
			return;
		}
		Vector3 position = localPlayer.transform.position;
		CharacterController component = localPlayer.GetComponent<CharacterController>();
		if (component != null)
		{
			position = component.bounds.center;
		}
		Vector3 position2 = base.transform.position;
		Renderer componentInChildren = base.GetComponentInChildren<Renderer>();
		if (componentInChildren != null)
		{
			position2 = componentInChildren.bounds.center;
		}
		Vector3 vector = position - position2;
		float num = new Vector2(vector.x, vector.z).magnitude;
		float num2 = Mathf.Abs(vector.y);
		// A player 2 m away along both x and z and 5 m above gives 2.83 horizontally and 5
		// vertically, which is inside the defaults of 3 and 8.3.
		bool flag = num <= this.touchDistance && num2 <= this.verticalTolerance;
		if (flag)
		{
			// lastPickupTime starts at 0, so no request goes out while network time is below the
			// cooldown. While the player stays in range, the request repeats once per cooldown.
			if (this.time - this.lastPickupTime < this.pickupCooldownMs)
			{
				return;
			}
			Hashtable hashtable = new Hashtable();
			hashtable[1] = this.pickupType;
			hashtable[2] = this.pickupId;
			// Levels outside 0 to 255 wrap in this cast.
			hashtable[3] = (byte)this.level;
			this.network.SendRequest(EventCode.PickItem, hashtable, DeliveryMethod.ReliableOrdered, 0);
			this.lastPickupTime = this.time;
		}
	}

	private long time
	{
		get
		{
			return TimeManager.Instance.NetworkTime;
		}
	}

	private void Launch()
	{
		this.activationTime = this.time + this.launchDelay;
	}

	public void Init(js network, string type, int id, int level, float radiusOverride)
	{
		this.network = network;
		this.pickupType = type;
		this.pickupId = id;
		this.level = level;
		if (radiusOverride > 0f)
		{
			this.touchDistance = radiusOverride;
		}
		this.Launch();
	}

	private void OnDrawGizmos()
	{
		if (!this.debugDraw)
		{
			return;
		}
		Vector3 position = base.transform.position;
		Renderer componentInChildren = base.GetComponentInChildren<Renderer>();
		if (componentInChildren != null)
		{
			position = componentInChildren.bounds.center;
		}
		// The box encloses the circular horizontal test, so its corners reach beyond the real
		// trigger area.
		Vector3 size = new Vector3(this.touchDistance * 2f, this.verticalTolerance * 2f, this.touchDistance * 2f);
		Color color = Gizmos.color;
		Gizmos.color = new Color(this.debugColor.r, this.debugColor.g, this.debugColor.b, 0.15f);
		Gizmos.DrawCube(position, size);
		Gizmos.color = this.debugColor;
		Gizmos.DrawWireCube(position, size);
		Gizmos.color = color;
	}

	public void Configure(js network, string type, int id, int level, float radiusOverride)
	{
		this.network = network;
		this.pickupType = type;
		this.pickupId = id;
		this.level = level;
		if (radiusOverride > 0f)
		{
			this.touchDistance = radiusOverride;
		}
		this.Launch();
	}

	private js network;

	private string pickupType;

	private int pickupId;

	private int level;

	private long nextScanTime;

	private long activationTime;

	[SerializeField]
	private long launchDelay;

	[Header("Pickup Config")]
	[SerializeField]
	[Tooltip("Радиус задевания по горизонтали (метры)")]
	private float touchDistance = 3f;

	[SerializeField]
	[Tooltip("Допуск по высоте (метры)")]
	private float verticalTolerance = 8.3f;

	[SerializeField]
	[Tooltip("Интервал сканирования в миллисекундах")]
	private long scanIntervalMs = 50L;

	[SerializeField]
	private long pickupCooldownMs = 1000L;

	[Header("Debug Draw")]
	[SerializeField]
	private bool debugDraw = true;

	[SerializeField]
	private Color debugColor = new Color(0f, 1f, 0f, 0.35f);

	private bool isActive;

	private long lastPickupTime;
}
