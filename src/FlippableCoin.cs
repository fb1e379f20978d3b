/*
 * A three-part coin target whose Ring, Front and Back children are looked up once in Awake and
 * then used for materials, ring detection and scoring. Scoring compares the hit collider with the
 * two face colliders, so each face child needs a Collider.
 */
using UnityEngine;

public class FlippableCoin : HittableObject
{
	public float BackHitFactor = 1;
	public float FrontHitFactor = 1;
	public float RingHitFactor = 1;

	private GameObject ring;
	private GameObject front;
	private GameObject back;

	public void Awake()
	{
		this.ring = this.transform.Find("Ring").gameObject;
		this.front = this.transform.Find("Front").gameObject;
		this.back = this.transform.Find("Back").gameObject;
	}

	public void setMaterial(string frontMaterialName, string backMaterialName = null, string ringMaterialName = null)
	{
		Material frontMaterial = Resources.Load<Material>(frontMaterialName);
		// A missing back or ring material name reuses the front material for that part.
		Material backMaterial = backMaterialName != null ? Resources.Load<Material>(backMaterialName) : frontMaterial;
		Material ringMaterial = ringMaterialName != null ? Resources.Load<Material>(ringMaterialName) : frontMaterial;
		this.ring.GetComponent<MeshRenderer>().material = ringMaterial;
		this.front.GetComponent<MeshRenderer>().material = frontMaterial;
		this.back.GetComponent<MeshRenderer>().material = backMaterial;
	}

	public override void OnHit(RaycastHit hit)
	{
		this.ring.GetComponent<Collider>();
		this.IsRingHit(hit);

		base.OnHit(hit);
	}

	public bool IsRingHit(RaycastHit hit)
	{
		// Any collider that is neither face collider counts as a ring hit.
		return this.front.GetComponent<Collider>() != hit.collider && this.back.GetComponent<Collider>() != hit.collider;
	}

	public override int CalculateScore(RaycastHit hit)
	{
		if (this.front.GetComponent<Collider>() == hit.collider) {
			// The score is 10 times the face factor, truncated; a factor of 1.25 gives 12.
			return (int)(10 * this.FrontHitFactor);
		}
		if (this.back.GetComponent<Collider>() == hit.collider) {
			return (int)(10 * this.BackHitFactor);
		}
		return (int)(10 * this.RingHitFactor);
	}
}
