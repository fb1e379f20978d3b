/*
 * A placed coil deals one impact blast, then acts as a slowing, damaging trigger field until
 * lifeTime runs out. On enable it registers with the WeaponManager, which builds connectors to the
 * other coils, and spawns a lightning effect, a range ring and a looping sound. The static
 * originalMovementSpeed map, shared with TeslaConnector, lets only one field slow an enemy at a
 * time, and the first field the enemy leaves restores it.
 */
using System.Collections.Generic;
using UnityEngine;

public class TeslaCoil : MonoBehaviour
{
    public float lifeTime;
    [Header("Impact Stats")]
    [SerializeField] private int impactDamage;
    [SerializeField] private float explosionRadius;
    public ParticleSystem explosionEffect;

    [Header("SlowField Stats")]
    [SerializeField] private float slowInPercent;
    [SerializeField] private int slowDamage;
    [SerializeField] private float slowRadius;
    [SerializeField] private float attackRate;
    public GameObject lightningEffect;
    private AudioSource audioSource;
    public AudioClip staticSound;

    /// <summary>
    /// Presence of a key means the enemy is currently slowed; the value is its speed before the
    /// slow.
    /// </summary>
    public static Dictionary<Enemy, float> originalMovementSpeed = new Dictionary<Enemy, float>();
    /// <summary>
    /// Time of each collider's last damage tick in this coil; a missing entry reads as 0.
    /// </summary>
    private Dictionary<Collider, float> lastAttackTimes = new Dictionary<Collider, float>();
    private WeaponManager weaponManager;
    private GameObject lightningEffectSystem;
    private LineRenderer lineRenderer;
    private int segments = 50;

    private void OnEnable()
    {
        if (weaponManager == null)
        {
            weaponManager = FindObjectOfType<WeaponManager>();
        }

        // Must be added first: BuildTeslaConnection only connects when the list, including this
        // coil, holds two or more.
        weaponManager.teslaCoils.Add(gameObject);
        weaponManager.BuildTeslaConnection(gameObject);

        lightningEffectSystem = Instantiate(lightningEffect, transform.position, Quaternion.identity);
        lightningEffectSystem.GetComponent<SphereCollider>().radius = slowRadius;

        lineRenderer = GetComponent<LineRenderer>();
        DrawCircle();

        audioSource = GetComponent<AudioSource>();
        audioSource.clip = staticSound;
        audioSource.Play();

    }

    private void OnDisable()
    {
        weaponManager.teslaCoils.Remove(gameObject);
        Destroy(lightningEffectSystem.gameObject);
    }

    private void Start()
    {
        Explode();
        // Explode uses OverlapSphere with explosionRadius, independent of this trigger, which is
        // then set to the slow radius.
        gameObject.GetComponent<SphereCollider>().radius = slowRadius;
    }

    private void Update()
    {
        lifeTime -= Time.deltaTime;

        // On expiry this restores the enemies inside this coil's field and drops their entries, so
        // other fields they are still in slow them again on their next stay.
        if(lifeTime < 0)
        {
            foreach (Collider other in lastAttackTimes.Keys)
            {
                if (other == null) continue;
                Enemy enemy = other.GetComponent<Enemy>();
                // The map is shared, so enemies slowed by a connector but ticked here are restored
                // too.
                if (originalMovementSpeed.TryGetValue(enemy, out float originalSpeed))
                {
                    enemy.SetMoveSpeed(originalSpeed);
                    originalMovementSpeed.Remove(enemy);
                }
            }
            Destroy(gameObject);
        }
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
                        damagable.TakeDamage(impactDamage);
                    }
                }
            }
        }
    }

    private void OnTriggerEnter(Collider other)
    {
        if (other.CompareTag("Enemy"))
        {
            Enemy enemy = other.GetComponent<Enemy>();

            // Skipped when any coil or connector already slowed the enemy, so slows never stack.
            // Example: speed 5 with slowInPercent 30 becomes 5 × 0.7 = 3.5.
            if (!originalMovementSpeed.ContainsKey(enemy))
            {
                originalMovementSpeed.Add(enemy, enemy.GetMoveSpeed());

                enemy.SetMoveSpeed(enemy.GetMoveSpeed() * (1 - (slowInPercent / 100)));
            }
        }
    }

    private void OnTriggerExit(Collider other)
    {
        if (other.CompareTag("Enemy"))
        {
            Enemy enemy = other.GetComponent<Enemy>();

            if (originalMovementSpeed.TryGetValue(enemy, out float originalSpeed))
            {
                enemy.SetMoveSpeed(originalSpeed);
                originalMovementSpeed.Remove(enemy);
            }

            // Forgetting the tick time means a returning enemy is damaged on its first stay.
            lastAttackTimes.Remove(other);
        }
    }

    private void OnTriggerStay(Collider other)
    {
        if (other.CompareTag("Enemy"))
        {
            float lastAttackTime = 0f;
            // A missing entry leaves 0, so a newcomer is hit on its first stay once Time.time
            // reaches attackRate; later ticks follow every attackRate seconds, at physics-step
            // granularity.
            lastAttackTimes.TryGetValue(other, out lastAttackTime);

            if (Time.time - lastAttackTime >= attackRate)
            {
                lastAttackTimes[other] = Time.time;


                if (other.gameObject.CompareTag("Enemy"))
                {

                    IDamagable damagable = other.GetComponent<IDamagable>();

                    if (damagable != null)
                    {
                        damagable.TakeDamage(slowDamage);
                    }
                }
            }

            Enemy enemy = other.GetComponent<Enemy>();

            // Slowing here as well catches enemies that were already inside when the trigger was
            // resized, or that another field's exit restored.
            if (!originalMovementSpeed.ContainsKey(enemy))
            {
                originalMovementSpeed.Add(enemy, enemy.GetMoveSpeed());

                enemy.SetMoveSpeed(enemy.GetMoveSpeed() * (1 - (slowInPercent / 100)));
            }
        }
    }

    private void DrawCircle()
    {
        // segments + 1 points let the last repeat the first and close the ring; each step is
        // 360/50 = 7.2 degrees, starting at (0, 0, slowRadius).
        lineRenderer.positionCount = segments + 1;
        float angle = 0f;

        for (int i = 0; i <= segments; i++)
        {
            float x = Mathf.Sin(Mathf.Deg2Rad * angle) * slowRadius;
            float z = Mathf.Cos(Mathf.Deg2Rad * angle) * slowRadius;

            lineRenderer.SetPosition(i, new Vector3(x, 0, z));

            angle += 360f / segments;
        }
    }
}
