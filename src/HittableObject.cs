/*
 * Base class for everything that can be shot: it records hits, lets subclasses supply a score, and
 * pushes rigidbodies away from the camera on impact. It pauses the whole object tree by saving,
 * then zeroing, Animator speeds, rigidbody velocities, registered DOTween tweens and the constant
 * rotation. Resume restores all of these from the saved state. Registered tweens and tweens on the
 * transform are killed when the object is disabled or destroyed, and a delegate reports when the
 * object leaves every camera's view.
 */
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;

public class HittableObject : MonoBehaviour
{
	public List<Tween> tweens = new List<Tween>();

	private bool wasHit;
	private bool isEnabled = true;
	private bool isPaused;
	public Vector3 RotationSpeed = new Vector3(0, 0, 0);
	
	private readonly Dictionary<Rigidbody, RBState> _rbStates = new Dictionary<Rigidbody, RBState>();
	private readonly Dictionary<Animator, float> _animSpeeds = new Dictionary<Animator, float>();

	private Dictionary<Rigidbody, Vector3> savedKineticForces;

	public bool WasHit => wasHit;

	public bool IsPaused
	{
		get { return isPaused; }
		set { isPaused = value; }
	}

	public bool IsEnabled => isEnabled;

	public virtual void OnHit(RaycastHit hit)
	{
		this.wasHit = true;
	}

	/// <summary>
	/// GetComponentsInChildren includes this object, and clearing isEnabled also makes SetPaused
	/// ignore these objects from then on.
	/// </summary>
	public virtual void DisableFutureHits()
	{
		this.isEnabled = false;
		var children = this.GetComponentsInChildren<HittableObject>();
		foreach (var child in children)
		{
			child.isEnabled = false;
		}
	}

	public virtual int CalculateScore(RaycastHit hit)
	{
		return 0;
	}

	public void ApplyForceOnHit(Vector3 hitPositionWorld, float force)
	{
		var body = GetComponent<Rigidbody>();
		if (body)
		{
			ApplyForceOnHit(body, hitPositionWorld, force);
		}
	}

	protected static void ApplyForceOnHit(Rigidbody body, Vector3 hitPositionWorld, float force)
	{
		// The push runs along the line from the main camera to the body's position and is applied
		// at the hit point, so an off-centre hit also adds spin.
		var fwd = body.transform.position - Camera.main.transform.position;
		body.AddForceAtPosition(fwd.normalized * force, hitPositionWorld, ForceMode.Impulse);
		body.useGravity = true;
	}

	public void AddTween(Tween tween)
	{
		tweens.Add(tween);
	}

	public void SpeedUpTweens(float factor)
	{
		foreach (var tween in tweens)
		{
			// Factors multiply; two calls with 2 give four times the original tween speed.
			tween.timeScale *= factor;
		}
	}

	public void StopTweens()
	{
		foreach (var tween in tweens)
		{
			tween.Kill();
		}

		tweens.Clear();
	}

	public void SetPaused(bool isPaused)
	{
		// Once future hits are disabled, both pause and resume are ignored, so an object disabled
		// while paused stays paused.
		if (!isEnabled) return;
		if (isPaused)
		{
			StartPause();
		}
		else
		{
			ResumeAfterPause();
		}
	}

	private void StartPause()
	{
		// Pausing twice would overwrite the saved Animator speeds with the zeros set by the first
		// pause.
		if (IsPaused) return;
		IsPaused = true;
		
		_rbStates.Clear();
		_animSpeeds.Clear();
		
		// Animator-Componenten
		foreach (var anim in GetComponentsInChildren<Animator>())
		{
			_animSpeeds[anim] = anim.speed;
			anim.speed = 0f;
		}

		// Rigidbodies
		foreach (var rb in GetComponentsInChildren<Rigidbody>())
		{
			_rbStates[rb] = new RBState
			{
				wasKinematic   = rb.isKinematic,
				linVel         = rb.linearVelocity,
				angVel         = rb.angularVelocity
			};
			// Sleep only halts the body; the saved velocities are what bring the motion back on
			// resume.
			rb.Sleep();
		}

		// Tweens
		foreach (var tw in tweens)
			tw.Pause();
		
		savedRotationSpeed = RotationSpeed;
		RotationSpeed      = Vector3.zero;
	}


	private void ResumeAfterPause()
	{
		if (!IsPaused) return;
		// Animatoren
		foreach (var anim in GetComponentsInChildren<Animator>())
		{
			if (_animSpeeds.TryGetValue(anim, out var spd))
				anim.speed = spd;      // gleiche Geschwindigkeit wie vorher
			else
				anim.speed = 1f;       // Fallback, falls Animator während Pause hinzugefügt wurde
		}

		// Rigidbodies
		foreach (var rb in GetComponentsInChildren<Rigidbody>())
		{
			// Bodies added during the pause are skipped; bodies that were kinematic only wake, and
			// their velocities are not restored.
			if (_rbStates.TryGetValue(rb, out var st))
			{
				rb.WakeUp();

				if (!st.wasKinematic)
				{
					rb.linearVelocity  = st.linVel;
					rb.angularVelocity = st.angVel;
				}
			}
		}

		// Tweens
		foreach (var tw in tweens)
			tw.Play();

		// savedRotationSpeed is filled only by StartPause, and the IsPaused guard makes sure a
		// resume always follows a pause.
		RotationSpeed = savedRotationSpeed;

		_rbStates.Clear();
		_animSpeeds.Clear();
		IsPaused = false;
	}

	public void FixedUpdate()
	{
		// RotationSpeed is in degrees per second, applied as Euler angles on each physics step.
		if (RotationSpeed != Vector3.zero)
		{
			transform.Rotate(RotationSpeed * Time.fixedDeltaTime);
		}
	}

	public delegate void OnBecameInvisibleDelegate(GameObject self);

	public OnBecameInvisibleDelegate OnBecameInvisibleNotifier;

	/// <summary>
	/// Unity calls this when no camera renders the object's renderer any more; listeners receive
	/// this GameObject.
	/// </summary>
	public void OnBecameInvisible()
	{
		OnBecameInvisibleNotifier?.Invoke(this.gameObject);
	}
	
	private void OnDisable()
	{
		StopTweens();
		// DOKill(false) also kills tweens started directly on this transform that were never
		// registered, without completing them.
		this.transform.DOKill(false);
	}

	private void OnDestroy()
	{
		StopTweens();
		this.transform.DOKill(false);
	}
	
	private struct RBState
	{
		public bool    wasKinematic;
		public Vector3 linVel;
		public Vector3 angVel;
	}
	
	private Vector3 savedRotationSpeed;
}
