/*
 * Enemies register in a static list while enabled and each frame pick the nearest player
 * structure, run a two-state chase or attack machine, and face that target horizontally. Shots are
 * throttled by the time since the last one and land through the target's IDamagable. Death reports
 * scoreValue to the NerfV1 component found on enable, and the speed accessors let slow fields
 * change moveSpeed.
 */
using System.Collections.Generic;
using UnityEngine;

public class Enemy : Units
{
    #region variables
    /// <summary>
    /// Read by Turret and TurtleMine for targeting; OnDisable, which also runs on Destroy, removes
    /// each entry.
    /// </summary>
    public static List<GameObject> AllEnemies = new List<GameObject>();
    private static readonly int isShooting = Animator.StringToHash("isShooting");
    [SerializeField] protected Animator animator;

    [Header("Stats")]
    [SerializeField] protected int scoreValue;
    [SerializeField] protected int damage;
    [SerializeField] protected float attackRange;
    [SerializeField] protected float attackRate;
    [SerializeField] protected float moveSpeed;

    [SerializeField] protected AudioClip[] shootingSounds;
    protected AudioSource audioSource;

    protected State curState;
    protected GameObject target;
    /// <summary>
    /// Starts at 0, so the first shot needs Time.time to exceed attackRate.
    /// </summary>
    protected float lastAttackTime;
    protected float targetDistance;

    private NerfV1 _nerfV1;
    #endregion

    private void OnEnable()
    {
        AllEnemies.Add(gameObject);
        audioSource = GetComponent<AudioSource>();
        // Requires an object named exactly NerfV1(Clone) to exist whenever an enemy is enabled;
        // Die uses this reference.
        _nerfV1 = GameObject.Find("NerfV1(Clone)").GetComponent<NerfV1>();
    }

    private void OnDisable()
    {
        AllEnemies.Remove(gameObject);
    }

    #region Default Functions
    protected virtual void Start()
    {
        base.Start();

        target = CheckTarget();
    }

    protected virtual void Update()
    {
        target = CheckTarget();

        if (target == null)
        {
            return;
        }

        // Cached here because InAttackRange reads it in both state handlers, so it must be updated
        // before the switch.
        targetDistance = Vector3.Distance(transform.position, target.transform.position);

        Vector3 direction = target.transform.position - transform.position;
        // Flattening keeps the rotation to a turn about the vertical axis, even when the target
        // sits higher or lower.
        direction.y = 0;

        switch (curState)
        {
            case State.Chase:
                ChaseUpdate();
                break;
            case State.Attack:
                AttackUpdate();
                break;
        }

        Quaternion rotation = Quaternion.LookRotation(direction);
        transform.rotation = rotation;
    }
    #endregion

    #region FSM
    public enum State
    {
        Chase,
        Attack
    }

    void ChangeState(State newState)
    {
        if (newState == State.Attack)
        {
            animator.SetBool(isShooting, true);
        }
        else if (newState == State.Chase)
        {
            animator.SetBool(isShooting, false);
        }

        curState = newState;
    }

    private void ChaseUpdate()
    {
        if (InAttackRange())
        {
            ChangeState(State.Attack);
        }

        // MoveTowards clamps each step: moveSpeed 4 at 0.02 s per frame moves at most 0.08 units
        // and never past the target.
        transform.position = Vector3.MoveTowards(transform.position, target.transform.position, moveSpeed * Time.deltaTime);
    }

    private void AttackUpdate()
    {
        if (!InAttackRange())
        {
            ChangeState(State.Chase);
        }

        if (CanAttack())
        {
            // The int Random.Range excludes its upper bound, so any clip index is valid; the array
            // needs at least one clip.
            AudioManager.Instance.PlaySound(audioSource, shootingSounds[Random.Range(0, shootingSounds.Length)]);
            lastAttackTime = Time.time;
            AttackTarget();
        }
    }
    #endregion

    #region AttackSystem
    protected void AttackTarget()
    {
        IDamagable damagable = target.GetComponent<IDamagable>();

        if (damagable != null)
        {
            damagable.TakeDamage(damage);
        }
    }

    protected bool CanAttack()
    {
        // Strictly greater: with lastAttackTime 10 and attackRate 1.5, a check at 11.4 fails and
        // one at 11.6 fires.
        return Time.time - lastAttackTime > attackRate;
    }

    protected bool InAttackRange()
    {
        return targetDistance <= attackRange;
    }
    #endregion

    /// <summary>
    /// Squared distances order the same as real ones without a square root; ties keep the earlier
    /// entry.
    /// </summary>
    public GameObject CheckTarget()
    {
        if (Player.AllPlayerStructures.Count == 0)
        {
            return null;
        }

        Transform closestPlayer = Player.AllPlayerStructures[0];
        float closestDistance = (transform.position - closestPlayer.position).sqrMagnitude;

        foreach (Transform player in Player.AllPlayerStructures)
        {
            float currentDistance = (transform.position - player.position).sqrMagnitude;

            if (currentDistance < closestDistance)
            {
                closestPlayer = player;
                closestDistance = currentDistance;
            }
        }

        return closestPlayer.gameObject;
    }

    public override void Die()
    {
        _nerfV1.UpdateScore(scoreValue);

        Destroy(gameObject);
    }

    public override void TakeDamage(int attackDamage)
    {
        base.TakeDamage(attackDamage);
    }

    public void SetMoveSpeed(float speed)
    {
        moveSpeed = speed;
    }

    public float GetMoveSpeed()
    {
        return moveSpeed;
    }
}
