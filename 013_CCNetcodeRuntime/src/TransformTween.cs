/*
 * Moves this object's local position from start to end in FixedUpdate, once Launch or one of its
 * wrappers sets the endpoints and a base speed of distance divided by t. Unless negativeSpeed is
 * set, each step scales that speed by 1.5 times the remaining fraction, floored at 0.05, so the
 * motion eases out and t is not an exact duration. Finished turns true when end is reached.
 */
using UnityEngine;

public class TransformTween : MonoBehaviour
{
	private bool inTween;
	private float dist;
	private float distTraveled;
	public Vector3 start;
	public Vector3 end;
	public float speed;
	private bool finished;
	private bool negativeSpeed;

	public bool Finished
	{
		get
		{
			return finished;
		}
	}

	public void Launch(Vector3 s, Vector3 e, float t)
	{
		Launch(s, e, t, false);
	}

	public TransformTween()
	{
	}

	public void Disable()
	{
		base.enabled = false;
	}

	private void FixedUpdate()
	{
		if (inTween)
		{
			float num = 1f;
			num = ((!negativeSpeed) ? (1.5f * (dist - distTraveled) / dist) : 1f);
			if (num < 0.05f)
			{
				num = 0.05f;
			}
			distTraveled += num * speed * Time.deltaTime;
			base.transform.localPosition = (end * distTraveled + start * (dist - distTraveled)) / dist;
			if (distTraveled >= dist)
			{
				base.transform.localPosition = end;
				inTween = false;
				finished = true;
			}
		}
	}

	public void Destroy()
	{
		base.enabled = false;
	}

	public void Launch(Vector3 s, Vector3 e, float t, bool negativeSpeed)
	{
		this.negativeSpeed = negativeSpeed;
		finished = false;
		start = s;
		end = e;
		dist = (e - s).magnitude;
		speed = dist / t;
		distTraveled = 0f;
		// A zero distance snaps straight to end and finishes, so FixedUpdate never divides by a
		// zero dist.
		if (dist > 0f)
		{
			base.transform.localPosition = start;
			inTween = true;
		}
		else
		{
			base.transform.localPosition = end;
			inTween = false;
			finished = true;
		}
	}

	public bool IsFinished()
	{
		return this.finished;
	}

	public void StartTween(Vector3 a, Vector3 b, float c)
	{
		Launch(a, b, c, false);
	}

	public void StartTween(Vector3 a, Vector3 b, float c, bool d)
	{
		Launch(a, b, c, d);
	}
}
