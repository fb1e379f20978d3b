/*
 * Base for damageable units: TakeDamage lowers curHp, raises OnTakeDamage and calls the virtual
 * Die once health reaches zero or below.
 */
using UnityEngine;
using UnityEngine.Events;

public class Units : MonoBehaviour, IDamagable
{
    #region events

    public event UnityAction OnTakeDamage;

    #endregion
    #region variables

    [Header("Health")]
    public int curHp;
    public int maxHp;
    #endregion
    #region DefaultFunctions
    /// <summary>
    /// Subclasses with their own Start must call this to begin at maxHp.
    /// </summary>
    public void Start()
    {
        curHp = maxHp;
    }
    #endregion
    #region TakeDamage
    public virtual void TakeDamage(int damageToTake)
    {
        curHp -= damageToTake;

        OnTakeDamage?.Invoke();
        
        if(curHp <= 0)
        {
            Die();
        }
    }
    #endregion
    #region Die
    public virtual void Die()
    {

    }
    #endregion

}
