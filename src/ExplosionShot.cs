/*
 * A one-shot blast: on its first Update it damages each Enemy-tagged collider within
 * explosionRadius, spawns an explosion effect sized to that radius, plays its sound and destroys
 * itself.
 */
using UnityEngine;

public class ExplosionShot : MonoBehaviour
{
    [SerializeField] private int attackDamage;
    [SerializeField] private float explosionRadius;

    public ParticleSystem explosionEffect;

    public AudioClip explosionSFX;

    private void Update()
    {
        Explode();
    }

    private void Explode()
    {
        Collider[] overlaps = Physics.OverlapSphere(transform.position, explosionRadius);

        if (overlaps.Length > 0)
        {

            foreach (Collider collider in overlaps)
            {
                if (collider.gameObject.CompareTag("Enemy"))
                {

                    IDamagable damagable = collider.GetComponent<IDamagable>();

                    if (damagable != null)
                    {
                        damagable.TakeDamage(attackDamage);
                    }
                }
            }
        }

        if (explosionEffect != null)
        {
            // Create a new ParticleSystem based on the prefab
            ParticleSystem explosion = Instantiate(explosionEffect, transform.position, Quaternion.identity);

            // Set the final size of the ParticleSystem
            var shape = explosion.shape;
            // Matching the emitter radius to explosionRadius makes the visual cover the damaged
            // area.
            shape.radius = explosionRadius;

            explosion.Play();
            // The effect object is removed once its main duration has elapsed.
            Destroy(explosion.gameObject, explosion.main.duration);
        }

        AudioManager.Instance.PlayWeaponSound(explosionSFX);

        // Destroy takes effect at the end of the frame, so Update and the blast run only once.
        Destroy(gameObject);
    }


}
