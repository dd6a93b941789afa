/*
 * Drives a bar by moving and scaling one fill transform along a single local axis, so that it
 * spans from a left marker toward a right marker. Awake caches both marker positions. SetFillLevel
 * and SetValue place the fill. Hide/Disable and Show/Enable switch the object tree and the flag
 * that gates those setters.
 */
using UnityEngine;

public class ProgressBar : MonoBehaviour
{
	public void Disable()
	{
		this.isEnabled = false;
		base.gameObject.SetActiveRecursively(false);
	}

	public void Show()
	{
		this.isEnabled = true;
		base.gameObject.SetActiveRecursively(true);
	}

	/// <summary>
	/// While hidden the call is ignored and the level is not stored, so it must be sent again after
	/// Show.
	/// </summary>
	public void SetFillLevel(float fillLevel)
	{
		if (this.isEnabled)
		{
			fillLevel = Mathf.Clamp(fillLevel, 0f, 1f);
			Vector3 localPosition = this.lifeMeterFillTransform.localPosition;
			// With edges at -0.5 and 0.5 and a level of 0.25, Lerp gives -0.25 and the offset adds
			// 0.375, which places the fill at 0.125.
			localPosition[this.coordinate] = Mathf.Lerp(this.leftEdgePosition, this.rightEdgePosition, fillLevel) + (1f - fillLevel) / 2f;
			this.lifeMeterFillTransform.localPosition = localPosition;
			Vector3 localScale = this.lifeMeterFillTransform.localScale;
			localScale[this.coordinate] = fillLevel;
			this.lifeMeterFillTransform.localScale = localScale;
		}
	}

	public void SetValue(float value)
	{
		if (this.isEnabled)
		{
			value = Mathf.Clamp(value, 0f, 1f);
			Vector3 localPosition = this.lifeMeterFillTransform.localPosition;
			localPosition[this.coordinate] = Mathf.Lerp(this.leftEdgePosition, this.rightEdgePosition, value) + (1f - value) / 2f;
			this.lifeMeterFillTransform.localPosition = localPosition;
			Vector3 localScale = this.lifeMeterFillTransform.localScale;
			localScale[this.coordinate] = value;
			this.lifeMeterFillTransform.localScale = localScale;
		}
	}

	public void Enable()
	{
		this.isEnabled = true;
		base.gameObject.SetActiveRecursively(true);
	}

	private void Awake()
	{
		// The edges are read only here, so moving the markers later does not change the bar.
		this.lifeMeterFillTransform = this.lifeMeterFill.transform;
		this.leftEdgePosition = this.leftTransform.localPosition[this.coordinate];
		this.rightEdgePosition = this.rightTransform.localPosition[this.coordinate];
	}

	public void Hide()
	{
		this.isEnabled = false;
		base.gameObject.SetActiveRecursively(false);
	}

	public GameObject lifeMeterFill;

	public Transform leftTransform;

	public Transform rightTransform;

	private int coordinate;

	private float leftEdgePosition;

	private float rightEdgePosition;

	private Transform lifeMeterFillTransform;

	private bool isEnabled = true;
}
