/*
 * A mobile mine that is not a Player, so enemies never target it and it has no health. Each frame
 * it picks the nearest enemy and turns its body toward it. It waits while Idle until an enemy
 * comes within attackRange, then chases for good. The first Enemy-tagged trigger contact detonates
 * it: area damage within explosionRadius, a sized particle effect, a sound and self-destruction.
 */
using UnityEngine;

public class TurtleMine : MonoBehaviour
{
    public enum State
    {
        Idle,
        Chase
    }

    [SerializeField] private GameObject turtleBody;

    [Header("Stats")]
    [SerializeField] private int attackDamage;
    [SerializeField] private float attackRange;
    [SerializeField] private float moveSpeed;
    [SerializeField] private float explosionRadius;
    public ParticleSystem explosionEffect;
    public AudioClip explodeSound;

    /// <summary>
    /// Defaults to Idle, the enum's first value.
    /// </summary>
    private State curState;
    private GameObject target;
    private LineRenderer lineRenderer;
    private int segments = 100;
    /// <summary>
    /// Destroy is deferred, so further trigger contacts in the same step would detonate again
    /// without this flag.
    /// </summary>
    private bool hasExploded;

    private void Start()
    {
        target = CheckTarget();

        lineRenderer = GetComponent<LineRenderer>();
        DrawCircle();
    }

    private void Update()
    {
        target = CheckTarget();

        // With no enemies the mine stays where it is and keeps its state.
        if (target == null)
        {
            return;
        }


        switch (curState)
        {
            case (State.Idle):
                IdleUpdate();
                break;
            // There is no way back to Idle, so a chasing mine follows whichever enemy is nearest
            // each frame, even beyond attackRange.
            case (State.Chase):
                ChaseUpdate();
                break;
        }

        Vector3 direction = target.transform.position - transform.position;
        direction.y = 0;
        Quaternion rotation = Quaternion.LookRotation(direction);
        // Only the body rotates; movement comes from moving the whole transform.
        turtleBody.transform.rotation = rotation;
    }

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
        if (InRange())
        {
            ChangeState(State.Chase);
        }
    }

    private void ChaseUpdate()
    {
        // Moves in full 3D, so height closes too; the step length is moveSpeed times the frame
        // time.
        transform.position = Vector3.MoveTowards(transform.position, target.transform.position, moveSpeed * Time.deltaTime);
    }

    private void OnTriggerEnter(Collider other)
    {
        if (!hasExploded && other.CompareTag("Enemy"))
        {
            hasExploded = true;
            Explode();
            Destroy(gameObject);
        }
    }

    private void Explode()
    {
        // Blast reach is explosionRadius, separate from attackRange, which only starts the chase.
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
            shape.radius = explosionRadius;

            explosion.Play();
            // The effect object is removed after its main duration.
            Destroy(explosion.gameObject, explosion.main.duration);
        }

        AudioManager.Instance.PlayWeaponSound(explodeSound);
    }

    private bool InRange()
    {
        // Full 3D distance, while the range ring is drawn flat.
        float distance = Vector3.Distance(transform.position, target.transform.position);
        if (distance <= attackRange)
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
        lineRenderer.positionCount = segments + 1;
        // With 100 segments each step is 3.6 degrees; the angle comes from the index rather than a
        // running sum, and the last point at 360 degrees closes the ring.
        float angleStep = 360f / segments;

        for (int i = 0; i <= segments; i++)
        {
            float angle = i * angleStep;
            float x = Mathf.Sin(Mathf.Deg2Rad * angle) * attackRange;
            float z = Mathf.Cos(Mathf.Deg2Rad * angle) * attackRange;

            lineRenderer.SetPosition(i, new Vector3(x, 0, z));
        }
    }
}
