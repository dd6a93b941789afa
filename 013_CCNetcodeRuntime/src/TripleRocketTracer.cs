/*
 * Animates a rocket against network time: it stays hidden until launchTime, then moves in a
 * straight line from startPosition to the shot's Origin until landingTime, while its trail child
 * circles the flight path. On the owning client, Blow turns the rocket into a radial shot that is
 * applied locally, predicted and sent to the network; on other clients the rocket only tears
 * itself down.
 */
using UnityEngine;
using Shot = lb;

public class TripleRocketTracer : RocketTracer
{
	private GameObject trail;
	private TrailRenderer trailRenderer;
	private Material material;
	private float startWidth;

	private void Start()
	{
		this.trail = base.transform.FindChild("trail").gameObject;
		this.trailRenderer = this.trail.transform.GetComponent<TrailRenderer>();
		this.startWidth = this.trailRenderer.startWidth;
		this.material = this.trailRenderer.material;
		// The TrailRenderer is removed once its width and material are cached; FixedUpdate adds a
		// fresh one during flight, only while more than 200 remain until landing.
		Object.Destroy(this.trailRenderer);
	}

	/// <summary>
	/// Declared with new, so a call through a RocketTracer reference runs the base Launch instead.
	/// </summary>
	public new void Launch(Shot rocketShot, CombatPlayer launchingPlayer, bool isOwner, float missileDelay)
	{
		this.rocketShot = rocketShot;
		this.startPosition = rocketShot.StartOrigin;
		// missileDelay is truncated to int and delays the launch; it also offsets the trail's
		// orbit angle in FixedUpdate.
		this.launchTime = rocketShot.TimeStamp + (int)missileDelay;
		this.landingTime = rocketShot.LandingTimeStamp;
		base.transform.LookAt(rocketShot.Origin);
		this.setRocketVisible(false);
		this.isOwner = isOwner;
		this.launchingPlayer = launchingPlayer;
		this.missileDelay = missileDelay;
	}

	public void setRocketVisible(bool visible)
	{
		ParticleEmitter[] componentsInChildren = base.transform.GetComponentsInChildren<ParticleEmitter>();
		for (int i = 0; i < componentsInChildren.Length; i++)
		{
			componentsInChildren[i].emit = visible;
		}
		var componentsInChildren2 = base.transform.GetComponentsInChildren<Renderer>();
		for (int j = 0; j < componentsInChildren2.Length; j++)
		{
			componentsInChildren2[j].enabled = visible;
		}
	}

	public void SetRocketVisibility(bool a)
	{
		this.setRocketVisible(a);
	}

	public override void gva()
	{
		this.launched = false;
		base.enabled = false;
		base.transform.FindChild("trail").gameObject.GetComponent<Renderer>().enabled = false;
		var componentsInChildren = base.transform.GetComponentsInChildren<ParticleEmitter>();
		for (int i = 0; i < componentsInChildren.Length; i++)
		{
			componentsInChildren[i].emit = false;
		}
		Object.Destroy(base.gameObject, this.destroyDelay / 1000f);
	}

	protected new void Blow(Vector3 position)
	{
		if (this.isOwner)
		{
			// The blast shot sits at the burst position but keeps the original direction, weapon
			// type and timestamp.
			Shot rocketShot = new Shot(position, this.rocketShot.Direction, (byte)this.rocketShot.WeaponType);
			rocketShot.TimeStamp = this.rocketShot.TimeStamp;
			Shooter.RadialShot(this.launchingPlayer, rocketShot, false);
			CCProjectilePredictionRuntime.Runtime.Predict(EffectManager.Instance, rocketShot, this.launchingPlayer, PlayerManager.Instance.LocalPlayer);
			NetworkManager.Instance.SendShot(rocketShot);

			this.launchingPlayer.UnregisterItem(this.TimeStamp);
			this.Destroy();
		}
		else
		{
			this.Destroy();
		}
	}

	public override void Destroy()
	{
		this.launched = false;
		base.enabled = false;
		base.transform.FindChild("trail").gameObject.GetComponent<Renderer>().enabled = false;
		var componentsInChildren = base.transform.GetComponentsInChildren<ParticleEmitter>();
		for (int i = 0; i < componentsInChildren.Length; i++)
		{
			componentsInChildren[i].emit = false;
		}
		// destroyDelay is treated as milliseconds and converted to the seconds Object.Destroy
		// expects.
		Object.Destroy(base.gameObject, this.destroyDelay / 1000f);
	}

	public void LaunchRocket(Shot rocketShot, CombatPlayer launchingPlayer, bool isOwner, float missileDelay)
	{
		this.Launch(rocketShot, launchingPlayer, isOwner, missileDelay);
	}

	public void LaunchRocket(Shot rocketShot)
	{
		this.Launch(rocketShot);
	}

	/// <summary>
	/// Leaves isOwner, launchingPlayer and missileDelay as they were, so without an earlier
	/// four-argument launch, Blow takes the non-owner path.
	/// </summary>
	public new void Launch(Shot rocketShot)
	{
		this.rocketShot = rocketShot;
		this.startPosition = rocketShot.StartOrigin;
		this.launchTime = rocketShot.TimeStamp;
		this.landingTime = rocketShot.LandingTimeStamp;
		base.transform.LookAt(rocketShot.Origin);
		this.setRocketVisible(false);
	}

	protected void Detonate(Vector3 position)
	{
		this.Blow(position);
	}

	private void FixedUpdate()
	{
		if (TimeManager.Instance.NetworkTime >= this.launchTime && TimeManager.Instance.NetworkTime < this.landingTime)
		{
			this.launched = true;
			this.setRocketVisible(true);
		}
		else if (TimeManager.Instance.NetworkTime > this.landingTime)
		{
			// Once past landingTime, the rocket blows at its target, or is simply destroyed when
			// no shot was set.
			if (this.rocketShot != null)
			{
				this.Blow(this.rocketShot.Origin);
			}
			else
			{
				this.Destroy();
			}
			return;
		}
		// At exactly landingTime, neither branch above runs, so a launched rocket sees remaining
		// of zero here and blows.
		if (this.launched)
		{
			long remaining = this.landingTime - TimeManager.Instance.NetworkTime;
			if (remaining <= 0L)
			{
				this.Blow(this.rocketShot.Origin);
				return;
			}
			// fraction runs from 1 at launch to 0 at landing; with launch 1000, landing 2000 and
			// time 1500, it is 0.5, which puts the rocket midway.
			float fraction = (float)remaining / (float)(this.landingTime - this.launchTime);
			base.transform.position = this.startPosition * fraction + this.rocketShot.Origin * (1f - fraction);
			// The trail orbits at radius 1.5 as remaining falls; each unit of missileDelay adds
			// 2π/3 (120°), so delays 0, 1 and 2 spread three trails evenly.
			float angle = remaining / 100f + this.missileDelay * 2f * Mathf.PI / 3f;
			Vector3 trailPosition = this.trail.transform.localPosition;
			trailPosition.x = Mathf.Cos(angle) * 1.5f;
			trailPosition.y = Mathf.Sin(angle) * 1.5f;
			this.trail.transform.localPosition = trailPosition;
			if (this.trailRenderer == null && remaining > 200L)
			{
				this.trailRenderer = this.trail.AddComponent<TrailRenderer>();
				this.trailRenderer.endWidth = this.startWidth;
				this.trailRenderer.startWidth = this.startWidth;
				this.trailRenderer.material = this.material;
			}
			// Only the owner runs the fuse query, which counts hits within radius 4 of the rocket;
			// any hit blows it where it is.
			if (this.lastFuseCheck < TimeManager.Instance.NetworkTime + 100L && this.isOwner)
			{
				this.lastFuseCheck = TimeManager.Instance.NetworkTime;
				int hits = CCNetcodeRuntime.Teams.Fuse(PlayerManager.Instance, base.transform.position, 4f);
				if (hits > 0)
				{
					this.Blow(base.transform.position);
					return;
				}
			}
		}
	}
}
