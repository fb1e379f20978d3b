/*
 * A timed player structure, registered through Player so enemies target it, with health reset in
 * Start. Each frame it counts down lifeTime, aims its top part at the nearest enemy and switches
 * between Idle and Attack by range, firing on a cooldown through the target's IDamagable. A flat
 * ring drawn at attackRange shows its reach.
 */
using UnityEngine;

public class Turret : Player
{
    public enum State
    {
        Idle,
        Attack
    }

    [Header("Stats")]
    public float lifeTime;
    [SerializeField] private int attackDamage;
    [SerializeField] private float attackRange;
    [SerializeField] private float attackRate;

    [Header("Other")]
    [SerializeField] private GameObject turretTopPart;

    private State curState;
    private GameObject target;
    private float lastAttackTime;
    public AudioClip[] shootingSound;
    private AudioSource audioSource;
    private LineRenderer lineRenderer;
    private int segments = 50;

    private void Start()
    {
        base.Start();

        target = CheckTarget();

        audioSource = GetComponent<AudioSource>();

        lineRenderer = GetComponent<LineRenderer>();
        DrawCircle();
    }

    private void Update()
    {
        lifeTime -= Time.deltaTime;

        if(lifeTime <= 0)
        {
            // Destroy is deferred to the end of the frame, so the rest of this Update still runs
            // once more.
            Destroy(gameObject);
        }

        target = CheckTarget();

        // With no enemies the turret keeps its state and orientation.
        if (target == null)
        {
            return;
        }

        switch (curState)
        {
            case (State.Idle):
                IdleUpdate();
                break;
            case (State.Attack):
                AttackUpdate();
                break;
        }

        Vector3 direction = target.transform.position - transform.position;
        direction.y = 0;
        Quaternion rotation = Quaternion.LookRotation(direction);
        turretTopPart.transform.rotation = rotation;
    }

    /// <summary>
    /// Nearest by squared distance, which orders the same as real distance; ties keep the earlier
    /// entry.
    /// </summary>
    public GameObject CheckTarget()
    {
        if (Enemy.AllEnemies.Count == 0)
        {
            return null;
        }

        GameObject closestEnemy = Enemy.AllEnemies[0];
        float closestDistance = (transform.position - closestEnemy.transform.position).sqrMagnitude;

        foreach (GameObject enemy in Enemy.AllEnemies)
        {
            float currentDistance = (transform.position - enemy.transform.position).sqrMagnitude;

            if (currentDistance < closestDistance)
            {
                closestEnemy = enemy;
                closestDistance = currentDistance;
            }
        }

        return closestEnemy;
    }

    private void ChangeState(State newState)
    {
        curState = newState;
    }

    private void IdleUpdate()
    {
        if (InAttackRange())
        {
            ChangeState(State.Attack);
        }
    }

    private void AttackUpdate()
    {
        // A shot is still allowed on the frame the target leaves range and the state drops to
        // Idle.
        if (!InAttackRange())
        {
            ChangeState(State.Idle);
        }

        if (CanAttack())
        {
            // The int Random.Range excludes its upper bound, so the index stays valid for a
            // non-empty array.
            AudioManager.Instance.PlaySound(audioSource, shootingSound[Random.Range(0, shootingSound.Length)]);

            lastAttackTime = Time.time;

            AttackTarget();
        }
    }

    public override void Die()
    {
        Destroy(gameObject);
    }

    public override void TakeDamage(int damage)
    {
        base.TakeDamage(damage);
    }

    private void AttackTarget()
    {
        IDamagable damagable = target.GetComponent<IDamagable>();

        if (damagable != null)
        {
            damagable.TakeDamage(attackDamage);
        }
    }

    private bool CanAttack()
    {
        // Strictly greater: with attackRate 2 and a shot at 5.0, the next fires only after 7.0.
        return Time.time - lastAttackTime > attackRate; ;
    }

    private bool InAttackRange()
    {
        // Full 3D distance, so height difference counts even though the ring is drawn flat.
        float targetDistance = Vector3.Distance(transform.position, target.transform.position);
        if (targetDistance <= attackRange)
        {
            return true;
        }
        else
        {
            return false;
        }
    }

    private void DrawCircle()
    {
        // One extra point repeats the first so the ring closes; each step is 7.2 degrees.
        lineRenderer.positionCount = segments + 1;
        float angle = 0f;

        for (int i = 0; i <= segments; i++)
        {
            float x = Mathf.Sin(Mathf.Deg2Rad * angle) * attackRange;
            float z = Mathf.Cos(Mathf.Deg2Rad * angle) * attackRange;

            lineRenderer.SetPosition(i, new Vector3(x, 0, z));

            angle += 360f / segments;
        }
    }
}
