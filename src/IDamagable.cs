/*
 * Contract for objects that take integer damage and can die.
 */
using UnityEngine;

public interface IDamagable
{
	void TakeDamage(int damageToTake);
	void Die();
}
