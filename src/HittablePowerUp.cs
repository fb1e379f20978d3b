/*
 * A power-up target that activates when hit, playing its ActiveEffects particles and a sound, and
 * scores PointsOnActivation. Each Use spawns the optional hit effect for 5 s and counts down the
 * remaining uses. When they run out, OnUsedUp stops the active effects, plays DestroyEffects and
 * hides the renderers. Reset runs at Awake and on game start; it restores the uses, stops all
 * child particles and shows the renderers again.
 */
using UnityEngine;

public class HittablePowerUp : HittableObject
{
	public int Uses = 1;
	public int PointsOnActivation = 5;

	public GameObject HitEffectPrefab;
	public AudioClip ActivationSound;

	private bool isActive;
	private int usesLeft;

	public bool IsActive => isActive;

	public void Awake()
	{
		Reset();
	}

	public void OnGameStart()
	{
		Reset();
	}

	public void Reset()
	{
		this.isActive = false;
		this.usesLeft = Uses;
		
		foreach (var ps in GetComponentsInChildren<ParticleSystem>())
		{
			ps.Stop();
		}
		// Only renderers on this object itself are toggled, not those on its children.
		foreach (var renderer in GetComponents<Renderer>())
		{
			renderer.enabled = true;
		}
	}

	public void Activate()
	{
		var effects = transform.Find("ActiveEffects").GetComponentsInChildren<ParticleSystem>();
		foreach (var particleSystem in effects)
		{
			particleSystem.Play();
		}
		this.GetComponent<AudioSource>().PlayOneShot(ActivationSound);
		this.isActive = true;
	}

	public override void OnHit(RaycastHit hit)
	{
		base.OnHit(hit);
		Activate();
	}

	public virtual void OnUsedUp()
	{
		this.isActive = false;
		
		foreach (var p in transform.Find("ActiveEffects").GetComponentsInChildren<ParticleSystem>())
		{
			p.Stop();
		}
		
		foreach (var p in transform.Find("DestroyEffects").GetComponentsInChildren<ParticleSystem>())
		{
			p.Play();
		}

		foreach (var renderer in GetComponents<Renderer>())
		{
			renderer.enabled = false;
		}
	}

	public virtual void Use(GameObject hitObj, RaycastHit hit)
	{
		if (HitEffectPrefab)
		{
			var spawnAt = this.transform.position;
			if (hitObj)
			{
				// With a hit object the effect appears at the hit point, otherwise at the
				// power-up's own position; either way it is parented to the power-up.
				spawnAt = hit.point;
			}

			var effect = Instantiate(HitEffectPrefab, spawnAt, Quaternion.identity, this.transform);
			Destroy(effect, 5f);
		}

		// Only reaching exactly zero ends the power-up; for example, Uses 3 ends it on the third
		// call.
		if (--usesLeft == 0)
		{
			OnUsedUp();
		}
	}

	public override int CalculateScore(RaycastHit hit)
	{
		return PointsOnActivation;
	}
}
