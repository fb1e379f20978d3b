/*
 * Flies an inspector object along a two-point flythrough from a spawn object to a hit point, turns
 * it toward the hit point on arrival, then after a delay revives the target and flies the
 * inspector back. GoToHitPoint must run first: it places the two points, records both positions
 * and starts the arrival timer. Update then runs two timers in turn: timer watches for arrival,
 * and bagTimer counts down to the reset.
 */
using Pegasus;
using UnityEngine;

public class InspectHitPoint : MonoBehaviour
{
    [SerializeField] GameObject hitPoint;

    //Inspector oibject
    [SerializeField] GameObject inspectPegasus;
    [SerializeField] PegasusManager inspectPegasusManager;
    [SerializeField] GameObject inspectPoi0;
    [SerializeField] GameObject inspectPoi1;
    [SerializeField] GameObject inspector;

    GameObject spawnPoi0;
    Vector3 hitPointPosition;
    Vector3 startPointPosition;

    /// <summary>
    /// Seconds left to watch for arrival; if it reaches zero without arrival, only a log is written
    /// and watching stops.
    /// </summary>
    float timer;
    /// <summary>
    /// Nonzero only after arrival; this is the 4-second wait before the reset.
    /// </summary>
    float bagTimer = 0;

    public PegasusConstants.FlythroughState mCurrentState;

    void Update()
    {
        if (timer > 0)
        {
            timer -= Time.deltaTime;
            if (timer <= 0)
            {
                Debug.Log(inspectPoi0.transform.position.ToString() + inspectPoi1.transform.position.ToString() + "--- stuppid 2 !!!");
            }

            // Arrival is taken as the flythrough being stopped or 100% of the path being
            // travelled.
            if (inspectPegasusManager.m_currentState == PegasusConstants.FlythroughState.Stopped
                || inspectPegasusManager.m_totalDistanceTravelledPct >= 1.0f)
            {

                Debug.Log(inspectPegasusManager.m_totalDistanceTravelledPct);

                Vector3 dir = hitPoint.transform.position - inspector.transform.position;
                inspector.transform.rotation = Quaternion.LookRotation(dir);
                // Zeroing timer makes this branch run once per trip and hands control to the
                // bagTimer phase.
                bagTimer = 4;
                timer = 0;
            }
        }

        if (bagTimer>0)
        {
            bagTimer -= Time.deltaTime;
            if (bagTimer <= 0)
            {
                // Managers are matched to this target by object name, so every manager whose
                // target shares that name is stepped and resumed.
                var hittableObject = hitPoint.GetComponentInParent<AnimatedTarget>();

                foreach(PegasusManager pm in FindObjectsOfType<PegasusManager>())
                {
                    if(pm.m_target.name == hittableObject.gameObject.name)
                    {
                        Debug.Log("pm / hittableObject -->" + pm.m_target.name + " / " + hittableObject.gameObject.name);
                        pm.StepTargetForward(3);
                    }
                }

                hittableObject.GetComponentInParent<Animator>().Play("Idle");
                hittableObject.IsDie = false;

                foreach (PegasusManager pm in FindObjectsOfType<PegasusManager>())
                {
                    if (pm.m_target.name == hittableObject.gameObject.name)
                    {
                        pm.ResumeFlythrough();
                    }
                }

                // The inspector is stopped and hidden before the points move, and reinitialised
                // after, so the new path runs from the hit point back to the spawn.
                inspectPegasusManager.StopFlythrough();
                inspector.SetActive(false);
                inspectPoi1.transform.position = startPointPosition;
                inspectPoi0.transform.position = hitPointPosition;
                inspectPegasusManager.InitialiseFlythrough();
                inspector.SetActive(true);
                inspectPegasusManager.StartFlythrough(false);
            }
        }
    }

    public void GoToHitPoint(GameObject HitPoint)
    {
        hitPoint = HitPoint;
        spawnPoi0 = GameObject.Find("SpornPosInspect");

        inspectPoi0.transform.position = spawnPoi0.transform.position;
        hitPointPosition = hitPoint.transform.position;
        inspectPoi1.transform.position = hitPointPosition;
        // This copies the spawn position just set on inspectPoi0; the reset uses it as the return
        // destination.
        startPointPosition = inspectPoi0.transform.position;

        inspector.SetActive(true);
        inspectPegasus.SetActive(true);
        inspectPegasusManager.InitialiseFlythrough();
        inspectPegasusManager.StartFlythrough(false);
        // Gives a 28-second arrival window; at 60 fps timer drops by about 0.0167 each frame.
        timer = 28 + Time.deltaTime;
    }
}
