/*
 * Lets the local player fly a separate camera while dead. Awake registers the single instance and
 * builds a disabled child Camera. ToggleFromConsole or bqc copies PlayerManager's active camera
 * into it and swaps which camera is enabled, Update applies mouse look and key movement each
 * frame, and StopFreeCamInternal swaps back. Update also ends the mode as soon as the local player
 * is missing or no longer dead.
 */
using System;
using UnityEngine;

public class DeathFreeCamera : MonoBehaviour
{
	/// <summary>
	/// Units per second; either Shift key multiplies it, so 14 × 2.75 gives 38.5.
	/// </summary>
	public float moveSpeed = 14f;

	public float shiftSpeedMultiplier = 2.75f;

	/// <summary>
	/// Set by the first instance to reach Awake; later ones destroy themselves there, removing only
	/// the component and not its GameObject.
	/// </summary>
	private static DeathFreeCamera instance;

	private Camera freeCamera;

	private Camera previousCamera;

	private bool isActive;

	private float yaw;

	private float pitch;

	public static DeathFreeCamera get_Instance()
	{
		return DeathFreeCamera.instance;
	}

	private static void set_Instance(DeathFreeCamera value)
	{
		DeathFreeCamera.instance = value;
	}

	/// <summary>
	/// Starts the free camera for a guest local player if it isn't already running; the start still
	/// refuses, with a log, unless that player is dead.
	/// </summary>
	public static void EnsureGuestFreeCamera()
	{
		DeathFreeCamera current = DeathFreeCamera.get_Instance();
		if (current != null)
		{
			PlayerManager playerManager = PlayerManager.get_Instance();
			if (playerManager != null)
			{
				CombatPlayer localPlayer = playerManager.LocalPlayer;
				if (localPlayer != null)
				{
					if (localPlayer.get_IsGuest())
					{
						if (!current.isActive)
						{
							current.ToggleFromConsole();
						}
					}
				}
			}
		}
	}

	public static DeathFreeCamera bpy()
	{
		return DeathFreeCamera.instance;
	}

	private void Awake()
	{
		if (DeathFreeCamera.get_Instance() != null && DeathFreeCamera.get_Instance() != this)
		{
			UnityEngine.Object.Destroy(this);
			return;
		}
		DeathFreeCamera.set_Instance(this);
		// The free camera sits on its own child object and stays disabled, rendering nothing,
		// until a toggle turns it on.
		GameObject gameObject = new GameObject(扸.恍);
		gameObject.transform.SetParent(base.transform, false);
		this.freeCamera = gameObject.AddComponent<Camera>();
		this.freeCamera.enabled = false;
	}

	private void Update()
	{
		if (!this.isActive || this.freeCamera == null)
		{
			return;
		}
		if (PlayerManager.get_Instance() == null || PlayerManager.get_Instance().LocalPlayer == null || !PlayerManager.get_Instance().LocalPlayer.IsDead)
		{
			this.StopFreeCamInternal(false);
			return;
		}
		// While cy.IsShow is true, look and movement pause but the mode stays on.
		if (cy.IsShow)
		{
			return;
		}
		float deltaTime = Time.deltaTime;
		float sensitivity = jb.get_MouseSensityX();
		float invert = (!jb.get_InvertMouseY()) ? 1f : -1f;
		this.yaw += Input.GetAxisRaw(扸.坷) * deltaTime * sensitivity;
		this.pitch -= Input.GetAxisRaw(扸.坸) * deltaTime * sensitivity * invert;
		// Clamped short of ±90 so the view never passes straight up or down, where the Euler
		// angles would flip.
		this.pitch = Mathf.Clamp(this.pitch, -88f, 88f);
		this.freeCamera.transform.rotation = Quaternion.Euler(this.pitch, this.yaw, 0f);
		Vector3 direction = Vector3.zero;
		if (Input.GetKey(ls.cxh))
		{
			direction += this.freeCamera.transform.forward;
		}
		if (Input.GetKey(ls.cxi))
		{
			direction -= this.freeCamera.transform.forward;
		}
		if (Input.GetKey(ls.cxk))
		{
			direction += this.freeCamera.transform.right;
		}
		if (Input.GetKey(ls.cxj))
		{
			direction -= this.freeCamera.transform.right;
		}
		// Opposite keys cancel to zero, so nothing moves; normalizing keeps diagonal movement as
		// fast as straight movement.
		if (direction.sqrMagnitude > 1E-06f)
		{
			float speed = this.moveSpeed;
			if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift))
			{
				speed *= this.shiftSpeedMultiplier;
			}
			this.freeCamera.transform.position += direction.normalized * speed * deltaTime;
		}
	}

	public static void bqb()
	{
		if (DeathFreeCamera.get_Instance() != null)
		{
			DeathFreeCamera.get_Instance().StopFreeCamInternal(false);
		}
	}

	public void bqc()
	{
		if (this.isActive)
		{
			this.StopFreeCamInternal(true);
			return;
		}
		if (PlayerManager.get_Instance() == null || PlayerManager.get_Instance().LocalPlayer == null)
		{
			Debug.Log(扸.恎);
			return;
		}
		if (!PlayerManager.get_Instance().LocalPlayer.IsDead)
		{
			Debug.Log(扸.恏);
			return;
		}
		Camera activeCamera = PlayerManager.get_Instance().get_ActiveCamera();
		if (activeCamera == null || this.freeCamera == null)
		{
			Debug.Log(扸.恐);
			return;
		}
		this.previousCamera = activeCamera;
		this.freeCamera.CopyFrom(this.previousCamera);
		this.freeCamera.transform.SetPositionAndRotation(this.previousCamera.transform.position, this.previousCamera.transform.rotation);
		this.freeCamera.depth = this.previousCamera.depth + 1f;
		this.freeCamera.enabled = true;
		this.previousCamera.enabled = false;
		Vector3 eulerAngles = this.freeCamera.transform.eulerAngles;
		this.yaw = eulerAngles.y;
		this.pitch = eulerAngles.x;
		if (this.pitch > 90f)
		{
			this.pitch -= 360f;
		}
		this.isActive = true;
		Debug.Log(扸.恑);
	}

	/// <summary>
	/// Stops with a log when active. Otherwise it starts only if the local player exists and is
	/// dead and an active camera exists, logging the reason for each refusal. bqc does the same.
	/// </summary>
	public void ToggleFromConsole()
	{
		if (this.isActive)
		{
			this.StopFreeCamInternal(true);
			return;
		}
		if (PlayerManager.get_Instance() == null || PlayerManager.get_Instance().LocalPlayer == null)
		{
			Debug.Log(扸.恎);
			return;
		}
		if (!PlayerManager.get_Instance().LocalPlayer.IsDead)
		{
			Debug.Log(扸.恏);
			return;
		}
		Camera activeCamera = PlayerManager.get_Instance().get_ActiveCamera();
		if (activeCamera == null || this.freeCamera == null)
		{
			Debug.Log(扸.恐);
			return;
		}
		this.previousCamera = activeCamera;
		// Copying the active camera's settings and pose avoids a visible jump, and one higher
		// depth draws it above the original.
		this.freeCamera.CopyFrom(this.previousCamera);
		this.freeCamera.transform.SetPositionAndRotation(this.previousCamera.transform.position, this.previousCamera.transform.rotation);
		this.freeCamera.depth = this.previousCamera.depth + 1f;
		this.freeCamera.enabled = true;
		this.previousCamera.enabled = false;
		Vector3 eulerAngles = this.freeCamera.transform.eulerAngles;
		this.yaw = eulerAngles.y;
		this.pitch = eulerAngles.x;
		// eulerAngles reports 0–360, so 350 becomes -10 and falls inside the ±88 clamp.
		if (this.pitch > 90f)
		{
			this.pitch -= 360f;
		}
		this.isActive = true;
		Debug.Log(扸.恑);
	}

	/// <summary>
	/// Ends the mode without a log, same as bqb; does nothing when there is no instance or it is
	/// inactive.
	/// </summary>
	public static void StopIfActive()
	{
		if (DeathFreeCamera.get_Instance() != null)
		{
			DeathFreeCamera.get_Instance().StopFreeCamInternal(false);
		}
	}

	private void StopFreeCamInternal(bool printLog)
	{
		if (!this.isActive)
		{
			return;
		}
		if (this.freeCamera != null)
		{
			this.freeCamera.enabled = false;
		}
		// The original camera is re-enabled only while the local player is still dead; otherwise
		// it stays disabled.
		if (this.previousCamera != null && PlayerManager.get_Instance() != null && PlayerManager.get_Instance().LocalPlayer != null && PlayerManager.get_Instance().LocalPlayer.IsDead)
		{
			this.previousCamera.enabled = true;
		}
		this.previousCamera = null;
		this.isActive = false;
		if (printLog)
		{
			Debug.Log(扸.恒);
		}
	}
}
