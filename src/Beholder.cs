/*
 * A target that sets two colour slots on its child renderer's material at start, then plays a
 * random clip from the matching array on a wall impact, a hit or a miss. A wall impact also fires
 * HitBorder and clears CanMove on the child Animator. A hit fires ArrowHit on the Animator of this
 * object itself.
 */
using UnityEngine;

public class Beholder : HittableObject
{
        public AudioClip[] WallImpactSounds;
        public AudioClip[] HitSounds;
        public AudioClip[] MissSounds;

        public void Start()
        {
            this.GetComponentInChildren<Renderer>().material.SetColor("_Color03",Color.black);
            this.GetComponentInChildren<Renderer>().material.SetColor("_Color04", new Color(0.66f,1f,0f));
        }

        public void makeDizzy()
        {
            this.GetComponentInChildren<Animator>().SetTrigger("HitBorder");
            this.GetComponentInChildren<Animator>().SetBool("CanMove", false);
            // Each sound array needs at least one clip; the int form of Random.Range excludes the
            // upper bound, so any returned index is valid.
            GetComponent<AudioSource>().PlayOneShot(WallImpactSounds[Random.Range(0, WallImpactSounds.Length)]);
        }

        public override void OnHit(RaycastHit hit)
        {
            base.OnHit(hit);
            GetComponent<Animator>().SetTrigger("ArrowHit");
            GetComponent<AudioSource>().PlayOneShot(HitSounds[Random.Range(0, HitSounds.Length)]);
        }

        public void OnMiss()
        {
            GetComponent<AudioSource>().PlayOneShot(MissSounds[Random.Range(0, MissSounds.Length)]);
        }
}
