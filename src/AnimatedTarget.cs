/*
 * Drives an animal-like target that keeps itself on the ground layer below it each frame. A call
 * to AnimalSize scales the object once. The same call starts two coroutines: one pauses the
 * animation for a random start delay, and the other steps the parent Animator's speed at a fixed
 * interval. Both coroutine handles are stored, so a later AnimalSize call or disabling the object
 * stops the running copies first. A hit marks the target and can detach it from its parent, and
 * IsChildOfTarget reports whether an object sits at or below the death hit zone.
 */
using System.Collections;
using UnityEngine;

public class AnimatedTarget : HittableObject
{
	[SerializeField]
	public string animalArt;

	[SerializeField]
	public float maxPausedAtStart;
	
	[SerializeField]
	public float initialSpeed;

	[SerializeField]
	public float speedAdjustment;

	[SerializeField]
	public float adjustmentInterval;

	[SerializeField]
	public float minSpeed;

	[SerializeField]
	public float maxSpeed;

	[SerializeField]
	public float speed;

	[SerializeField]
	public bool isSpeedDebug;

	[SerializeField]
	public LayerMask groundLayer;

	[SerializeField]
	public LayerMask waterLayer;

	[SerializeField]
	public float heightOffset;

	[SerializeField]
	public float rayLength = 10f;

	[SerializeField]
	public bool isQuadruped;

	[SerializeField]
	public bool onHitUnparent;

	[SerializeField]
	public bool immortal;

	[SerializeField]
	public GameObject hitZoneDeath;

	[SerializeField]
	public AudioClip acDeath;

	[SerializeField]
	public AudioClip acHit;

	private bool isAnimalSize;
	
	private bool isHitTarget;

	private bool isDie;
	
	private bool isInitialSpeed = false;

	public bool IsHitTarget
	{
		get { return isHitTarget; }
		set { isHitTarget = value; }
	}

	public bool IsDie
	{
		get { return isDie; }
		set { isDie = value; }
	}

	// Use this for initialization
	void Start()
	{
	}

	// Update is called once per frame
	void Update()
	{
		AdjustHeightToGround();
	}
	
	private void AdjustHeightToGround()
	{	
		// Ground snapping runs only for a positive offset and only while the target is not dead; a
		// zero or negative offset leaves the height alone.
		if (this.heightOffset > 0 && !isDie)
		{
			// This local value, not the serialized rayLength field, sets the cast distance. It
			// starts at least 10, e.g. heightOffset 8 gives 13, and is then extended by the
			// height of the ray start above the object.
			float rayLength = Mathf.Max(10, heightOffset + 5);
			// Height is the full height of the child skinned mesh's bounds, or 1 when there is
			// none; for example, extents.y 0.75 gives 1.5.
			float height = (GetComponentInChildren<SkinnedMeshRenderer>() != null)? GetComponentInChildren<SkinnedMeshRenderer>().bounds.extents.y * 2 : 1;
			// With heightOffset 0.5 and height 1.5, the ray starts 2.5 above the pivot, and the
			// same 2.5 is added to the length so the cast still reaches the base distance below
			// the pivot.
			Vector3 rayStart = transform.position + Vector3.up * (Mathf.Abs(heightOffset * 2) + height);
			rayLength += Mathf.Abs(heightOffset * 2) + height;
			Debug.DrawLine(rayStart, rayStart + Vector3.down * rayLength, Color.green, 0.1f);
			if (Physics.Raycast(rayStart, Vector3.down, out RaycastHit hit, rayLength, this.groundLayer))
			{
				Vector3 newPos = transform.position;
				// The pivot is placed heightOffset above the ground hit point.
				newPos.y = hit.point.y + this.heightOffset;
				transform.position = newPos;
				if (this.isQuadruped)
				{
					// Quadrupeds also tilt so their up axis follows the ground normal while
					// keeping their heading, easing in at about 5 per second rather than snapping.
					Quaternion targetRotation = Quaternion.LookRotation(transform.forward, hit.normal);
					transform.rotation = Quaternion.Slerp(transform.rotation, targetRotation, Time.deltaTime * 5f);
					
					Vector3 normal = hit.normal;
					Vector3 hitPos = hit.point;
					Debug.DrawRay(hitPos, normal * 2f, Color.blue);
					Debug.DrawRay(hitPos, transform.forward * 2f, Color.red);
				}
			}
		}
	}

	private IEnumerator StartAnimations()
	{
		// The target stays paused for a random 0.1 to maxPausedAtStart seconds through the base
		// pause logic, then resumes.
		SetPaused(true);
		yield return new WaitForSeconds(Random.Range(0.1f, maxPausedAtStart));
		SetPaused(false);
	}

	private Coroutine _startAnimationsCo;
	private Coroutine _setAnimatorSpeedCo;

	private IEnumerator SetAnimatorSpeed()
	{
		// The first step waits 0.2 s and later steps wait adjustmentInterval; speed goes back to 1
		// each time the coroutine restarts.
		float wait = 0.2f;
		speed = 1;
		bool loop = true;

		while (loop)
		{
			yield return new WaitForSeconds(wait);
			wait = adjustmentInterval;
			if (!IsPaused)
			{
				Animator animator = GetComponentInParent<Animator>();
				if (animator != null)
				{
					// The first unpaused step that finds an Animator applies initialSpeed plus one
					// adjustment, without clamping; with initialSpeed 0 it goes straight to the
					// stepping branch.
					if (!isInitialSpeed && this.initialSpeed != 0)
					{
						this.speed = this.initialSpeed + this.speedAdjustment;
						animator.speed = this.speed;
					}
					else
					{
						// A zero adjustment ends the coroutine after this step and leaves the
						// Animator speed as it is.
						if (this.speedAdjustment == 0)
						{
							loop = false;
						}
						else
						{
							// Each step adds speedAdjustment and clamps to minSpeed..maxSpeed; for
							// example, speed 1.8 with adjustment 0.3 and max 2 gives 2.
							speed += speedAdjustment;
							if (speed < minSpeed)
							{
								speed = minSpeed;
							}
							if (speed > maxSpeed)
							{
								speed = maxSpeed;
							}
							animator.speed = speed;
						}
					}
					if (isSpeedDebug)
					{
						Debug.Log("ho / hittableObject -->" + gameObject.name + "  " + animator.speed);
					}
					// Nothing in this class resets the flag, so a restarted coroutine skips the
					// initial-speed step.
					isInitialSpeed = true;
				}
			}
		}
	}
	
	public bool CountAnimalArt(string AnimalArt)
	{
		if (AnimalArt == animalArt) return true;
		return false;
	}

	// Events
	public override void OnHit(RaycastHit hit)
	{
		base.OnHit(hit);
		IsHitTarget = true;
		if (onHitUnparent)
		{
			transform.SetParent(null);
		}
	}

	public bool IsChildOfTarget(GameObject hitObject)
	{
		// Walks up the hit object's ancestors; a match at any level counts, and reaching the root
		// without one returns false.
		if (hitObject == hitZoneDeath) return true;
		Transform transform = hitObject.transform;
		while (transform.parent != null)
		{
			if (transform.parent.gameObject == this.hitZoneDeath)
			{
				return true;
			}
			transform = transform.parent;
		}
		return false;
	}

	public void AnimalSize(float animalSize)
	{
		// Every call restarts both coroutines, but the scale is applied only on the first call.
		if (maxPausedAtStart != 0)
		{
			if (_startAnimationsCo != null) StopCoroutine(_startAnimationsCo);
			_startAnimationsCo = StartCoroutine(this.StartAnimations());
		}
		if (_setAnimatorSpeedCo != null) StopCoroutine(_setAnimatorSpeedCo);
		_setAnimatorSpeedCo = StartCoroutine(this.SetAnimatorSpeed());
		if (isAnimalSize) return;
		isAnimalSize = true;
		// A target whose animalArt is "Statist" keeps its scale.
		if (animalArt != "Statist")
		{
			this.transform.localScale *= animalSize;
		}
	}

	private void OnDisable()
	{
		// Stops both coroutines and drops their handles, so a later AnimalSize call starts them
		// again from the beginning.
		if (_startAnimationsCo != null) StopCoroutine(_startAnimationsCo);
		if (_setAnimatorSpeedCo != null) StopCoroutine(_setAnimatorSpeedCo);
		_startAnimationsCo = null;
		_setAnimatorSpeedCo = null;
	}
}
