/*
 * A coin target made of a Ring and an Inner child, each with its own rigidbody, looked up once in
 * Awake. Its OnHit does nothing, not even the base hit marking, and it always scores 10. The
 * public Split, FixAtWall and ScaleAround methods break the coin apart, pin it against a wall, or
 * rescale one part about a pivot.
 */
using UnityEngine;

public class SplitableCoin : HittableObject
{
	private GameObject ring;
	private GameObject inner;

	public void Awake()
	{
		this.ring = this.transform.Find("Ring").gameObject;
		this.inner = this.transform.Find("Inner").gameObject;
	}

	public void setMaterial(string materialName, string innerMaterialName = null)
	{
		Material material = Resources.Load<Material>(materialName);
		// Without an inner material name, the inner part reuses the ring's material.
		Material innerMaterial = innerMaterialName != null ? Resources.Load<Material>(innerMaterialName) : material;
		this.ring.GetComponent<MeshRenderer>().material = material;
		this.inner.GetComponent<MeshRenderer>().material = innerMaterial;
	}

	public override void OnHit(RaycastHit hit)
	{
	}

	public bool IsRingHit(RaycastHit hit)
	{
		// Any collider other than the inner part's counts as a ring hit.
		return this.inner.GetComponent<Collider>() != hit.collider;
	}

	public void Split(Vector3 hitPointWorld, float innerForce, float outerForce)
	{
		var innerBody = this.inner.GetComponent<Rigidbody>();
		// Each part is pushed away from the camera at the hit point with its own force, so the
		// ring and inner part can fly apart at different strengths.
		ApplyForceOnHit(innerBody, hitPointWorld, innerForce);
		
		var ringBody = this.ring.GetComponent<Rigidbody>();
		ApplyForceOnHit(ringBody, hitPointWorld, outerForce);

		foreach (var collider in ringBody.GetComponentsInChildren<Collider>())
		{
			// Turning the ring's colliders into non-triggers makes the flying ring collide
			// physically after the split.
			collider.isTrigger = false;
		}
	}

	public void FixAtWall(GameObject wall, RaycastHit hit)
	{
		Vector3 direction = (hit.point - Camera.main.transform.position).normalized;
		// The move is the local x gap to the wall minus 0.5, applied along the camera-to-hit
		// direction; a wall at x 4 and a coin at x 1 give 2.5 units.
		float moveDistance = wall.transform.localPosition.x - this.transform.localPosition.x - 0.5f;
		Vector3 move = direction * moveDistance;
		this.transform.localPosition += move;
		this.ring.GetComponent<Rigidbody>().isKinematic = true;
		this.inner.GetComponent<Rigidbody>().isKinematic = true;
	}

	public override int CalculateScore(RaycastHit hit)
	{
		return 10;
	}

	public void ScaleAround(GameObject target, Vector3 pivot, Vector3 newScale)
	{
		// Only the x ratio sets the factor; scaling x from 1 to 2 doubles the part's offset from
		// the pivot, so the pivot point stays fixed.
		var multiplier = newScale.x / target.transform.localScale.x;
		var newPosition = pivot + (target.transform.localPosition - pivot) * multiplier;
		target.transform.localScale = newScale;
		target.transform.localPosition = newPosition;
	}
}
