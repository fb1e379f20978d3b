/*
 * Delays spawning an inspector for a dead target. SpawnInsptector arms a random wait between the
 * two bounds, and when it expires Update spawns the inspector prefab at the world origin, hands it
 * hitPointObject, and destroys it after 30 seconds.
 */
using UnityEngine;

public class HitPoint : MonoBehaviour
{
    [SerializeField] GameObject inspectHitPointObject;
    [SerializeField] GameObject hitPointObject;
    [SerializeField] float spawnWaitMin;
    [SerializeField] float spawnWaitMax;

    float spawnTimer;

    void Update()
    {
        // A wait of zero or less never spawns anything, since only positive timers count down.
        if (spawnTimer > 0)
        {
            spawnTimer -= Time.deltaTime;
            if (spawnTimer <= 0)
            {
                GameObject inspectHitPoint;
                inspectHitPoint = Instantiate(inspectHitPointObject, Vector3.zero, transform.rotation);
                inspectHitPoint.GetComponent<InspectHitPoint>().GoToHitPoint(hitPointObject);
                Destroy(inspectHitPoint, 30);
            }
        }
    }

    public void SpawnInsptector()
    {
        if (GetComponentInParent<AnimatedTarget>().IsDie)
        {
            spawnTimer = Random.Range(spawnWaitMin, spawnWaitMax);
        }
    }
}
