/*
 * Destroys its GameObject a set time after Start. First, for objects whose name starts with one of
 * several prefixes, it swaps shaders on child projector, particle or trail materials.
 */
using System;
using UnityEngine;

public class DeleteAfterSeconds : MonoBehaviour
{
	public float seconds = 2f;

	/// <summary>
	/// Only the first matching prefix applies. Any exception, such as a child index that doesn't
	/// exist, skips the remaining shader swaps, but the catch still schedules destruction.
	/// </summary>
	private void Start()
	{
		try
		{
			if (base.gameObject.name.StartsWith(扸.忄))
			{
				Projector[] projectors = base.GetComponentsInChildren<Projector>();
				projectors[0].material.shader = Shader.Find(扸.必);
			}
			else if (base.gameObject.name.StartsWith(扸.忆))
			{
				ParticleRenderer[] particleRenderers = base.GetComponentsInChildren<ParticleRenderer>();
				particleRenderers[0].material.shader = Shader.Find(扸.嘽);
			}
			else if (base.gameObject.name.StartsWith(扸.忇))
			{
				ParticleRenderer[] particleRenderers = base.GetComponentsInChildren<ParticleRenderer>();
				particleRenderers[0].material.shader = Shader.Find(扸.嘽);
				particleRenderers[1].material.shader = Shader.Find(扸.嘽);
			}
			else if (base.gameObject.name.StartsWith(扸.徳))
			{
				ParticleRenderer[] particleRenderers = base.GetComponentsInChildren<ParticleRenderer>();
				Projector[] projectors = base.GetComponentsInChildren<Projector>();
				projectors[0].material.shader = Shader.Find(扸.必);
				particleRenderers[1].material.shader = Shader.Find(扸.嘹);
			}
			else if (base.gameObject.name.StartsWith(扸.徱))
			{
				TrailRenderer trailRenderer = base.GetComponentInChildren<TrailRenderer>();
				trailRenderer.material.shader = Shader.Find(扸.嘹);
			}
			// seconds is read once here, so later changes to it don't alter the timer.
			UnityEngine.Object.Destroy(base.gameObject, this.seconds);
		}
		catch (Exception)
		{
			UnityEngine.Object.Destroy(this.gameObject, this.seconds);
		}
	}
}
