/*
 * A dragon target that plays a random entry clip on start and scores 10, or 20 once MakeSpecial
 * has run. It starts with one hit point. The hit that brings it to zero strips its colliders and
 * hands the body to physics with gravity. That hit also pushes the dragon away from the camera,
 * shrinks it to half size over 0.6 s with DOTween and spawns a pop effect at the hit point.
 */
using DG.Tweening;
using UnityEngine;

public class FlyingDragon : HittableObject
{
        public AudioClip[] DragonDeflateSound;
        public AudioClip[] DragonEntrySound;

        public float SpeedScaleFactor = 1f;

        private int hitPointsLeft = 1;
        private bool isSpecial;

        public GameObject PopEffectPrefab;

        public void Start()
        {
                GetComponent<AudioSource>().PlayOneShot(DragonEntrySound[Random.Range(0, DragonEntrySound.Length)]);
        }

        public override int CalculateScore(RaycastHit hit)
        {
                return isSpecial ? 20 : 10;
        }

        public override void OnHit(RaycastHit hit)
        {
                base.OnHit(hit);

                // Only the hit that takes hitPointsLeft exactly to zero runs the death sequence.
                if (--hitPointsLeft == 0)
                {
                        GetComponentInChildren<Animator>().SetTrigger("Hit");
                        
                        foreach (var skinnedCollider in GetComponentsInChildren<RASCALSkinnedMeshCollider>())
                        {
                                // Disabling takes each collider out of play at once, since Unity's
                                // Destroy only takes effect at the end of the frame.
                                skinnedCollider.enabled = false;
                                Destroy(skinnedCollider);
                        }
                        foreach (var collider in GetComponentsInChildren<Collider>())
                        {
                                collider.enabled = false;
                                Destroy(collider);
                        }
                        
                        // The body becomes non-kinematic with gravity so the impulse below moves
                        // it and it falls.
                        GetComponent<Rigidbody>().isKinematic = false;
                        GetComponent<Rigidbody>().useGravity = true;
                        
                        ApplyForceOnHit(hit.point, 10);

                        Vector3 dragonDyingScale = transform.localScale * 0.5f;

                        transform.DOScale(dragonDyingScale, 0.6f);

                        // The effect is parented to the dragon's parent, not to the dragon, so the
                        // shrink tween does not scale it.
                        Instantiate(PopEffectPrefab, hit.point, Quaternion.identity, this.transform.parent);
                }
        }

        public void MakeSpecial()
        {
                isSpecial = true;
                GetComponentInChildren<Renderer>().material.SetColor("_Color01", GaltedorColors.GALTEDOR_RED);
                // A special dragon is 70% of its size and gets a speed factor of 1.5.
                this.transform.localScale *= 0.7f;
                SpeedScaleFactor = 1.5f;
        }
}
