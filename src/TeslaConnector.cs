/*
 * A trigger box between two coils that slows and periodically damages enemies like a coil does. It
 * uses the same shared TeslaCoil.originalMovementSpeed map, so slows never stack across fields,
 * and it lives until either coil is destroyed.
 */
using System.Collections.Generic;
using UnityEngine;

public class TeslaConnector : MonoBehaviour
{
    /// <summary>
    /// Separate from the coils' value; the field that slows an enemy first decides its percentage.
    /// </summary>
    [SerializeField] private float slowInPercent;
    [SerializeField] private int attackDamage;
    [SerializeField] private float attackRate;

    /// <summary>
    /// Set by WeaponManager right after Instantiate, before this object's first Update runs.
    /// </summary>
    public GameObject coilA;
    public GameObject coilB;
    private Dictionary<Collider, float> lastAttackTimes = new Dictionary<Collider, float>();

    private void Update()
    {
        // Unity's bool check treats destroyed coils as false. Once either coil is gone, every
        // enemy inside this field gets its speed back and the connector removes itself.
        if (!coilA || !coilB)
        {
            // Only colliders that received a damage tick are keys, so only those are restored
            // here.
            foreach (Collider other in lastAttackTimes.Keys)
            {
                if (!other) continue;
                Enemy enemy = other.GetComponent<Enemy>();
                if (TeslaCoil.originalMovementSpeed.TryGetValue(enemy, out float originalSpeed))
                {
                    enemy.SetMoveSpeed(originalSpeed);
                    TeslaCoil.originalMovementSpeed.Remove(enemy);
                }
            }
            Destroy(gameObject);
        }
    }

    private void OnTriggerEnter(Collider other)
    {
        if (other.CompareTag("Enemy"))
        {
            Enemy enemy = other.GetComponent<Enemy>();

            if (!TeslaCoil.originalMovementSpeed.ContainsKey(enemy))
            {
                TeslaCoil.originalMovementSpeed.Add(enemy, enemy.GetMoveSpeed());

                // Example: slowInPercent 50 halves the speed, from 6 to 3.
                enemy.SetMoveSpeed(enemy.GetMoveSpeed() * (1 - (slowInPercent / 100)));
            }
        }
    }

    private void OnTriggerExit(Collider other)
    {
        if (other.CompareTag("Enemy"))
        {
            Enemy enemy = other.GetComponent<Enemy>();

            if (TeslaCoil.originalMovementSpeed.TryGetValue(enemy, out float originalSpeed))
            {
                enemy.SetMoveSpeed(originalSpeed);
                TeslaCoil.originalMovementSpeed.Remove(enemy);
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
            // A missing entry leaves 0, so the first tick comes on the first stay once Time.time
            // reaches attackRate.
            lastAttackTimes.TryGetValue(other, out lastAttackTime);

            if (Time.time - lastAttackTime >= attackRate)
            {
                lastAttackTimes[other] = Time.time;


                if (other.gameObject.CompareTag("Enemy"))
                {

                    IDamagable damagable = other.GetComponent<IDamagable>();

                    if (damagable != null)
                    {
                        damagable.TakeDamage(attackDamage);
                    }
                }
            }

            Enemy enemy = other.GetComponent<Enemy>();

            // Re-applies the slow when another field's exit restored this enemy while it is still
            // inside.
            if (!TeslaCoil.originalMovementSpeed.ContainsKey(enemy))
            {
                TeslaCoil.originalMovementSpeed.Add(enemy, enemy.GetMoveSpeed());

                enemy.SetMoveSpeed(enemy.GetMoveSpeed() * (1 - (slowInPercent / 100)));
            }
        }
    }
}
