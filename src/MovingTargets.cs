/*
 * Spawns targets that fly in a straight line across the camera view at a fixed depth and scores
 * hits by ring value. onAfterSpawn picks a random entry edge, converts viewport points to world
 * space, optionally adds a spin impulse, and tweens the target across for a duration from
 * getNextVariedTargetDuration; completing the tween calls timeoutTarget. Discarded targets lose
 * their tweens and fall under gravity.
 */
using UnityEngine;
using DG.Tweening;

public class MovingTargets : SpawningObjectsGameController
{
    /// <summary>
    /// Distance from the camera, in world units, of the plane the targets cross.
    /// </summary>
    public float gamePlane = 5.0f;
    private float rotationForce;
    public override void OnGameStart(StartGameMessageArgs gameArgs)
    {
        // A missing rotationForce means no spin.
        rotationForce = gameArgs.floatParameters.ContainsKey("rotationForce") ? gameArgs.floatParameters["rotationForce"] : 0;
        base.OnGameStart(gameArgs);
    }

    protected override void onAfterSpawn(GameObject target)
    {
        Camera cam = Camera.main;
        Vector3 from, to;

        // Entry side: 0 goes left to right, 1 right to left, 2 top to bottom; start and end lie
        // 0.1 outside the viewport so targets enter and leave off-screen, e.g. case 0 starts at x
        // -0.1 at a height between 0.2 and 0.8.
        switch (UnityEngine.Random.Range(0, 3))
        {
            case 0:
                from = new Vector3(-0.1f, 0.2f + UnityEngine.Random.value * 0.6f, gamePlane);
                to = new Vector3(1.1f, 0.1f + UnityEngine.Random.value * 0.8f, gamePlane);
                break;
            case 1:
                from = new Vector3(1.1f, 0.2f + UnityEngine.Random.value * 0.6f, gamePlane);
                to = new Vector3(-0.1f, 0.1f + UnityEngine.Random.value * 0.8f, gamePlane);
                break;
            default:
                from = new Vector3(0.2f + UnityEngine.Random.value * 0.6f, 1.1f, gamePlane);
                to = new Vector3(0.1f + UnityEngine.Random.value * 0.8f, -0.1f, gamePlane);
                break;
        }
        from = cam.ViewportToWorldPoint(from);
        to = cam.ViewportToWorldPoint(to);
        if (rotationForce > 0)
        {
            Vector3 torque = new Vector3(0, rotationForce, 0);
            // Spin axis and sign: case 0 keeps positive y, and the other cases pick negative y or
            // either sign on z.
            switch (UnityEngine.Random.Range(0, 4))
            {
                case 1: torque = new Vector3(0, -rotationForce, 0); break;
                case 2: torque = new Vector3(0, 0, rotationForce); break;
                case 3: torque = new Vector3(0, 0, -rotationForce); break;
            }

            target.GetComponent<Rigidbody>().AddTorque(torque, ForceMode.Impulse);
        }
        target.transform.position = from;
        // Turned to face the camera.
        target.transform.rotation = cam.transform.rotation * Quaternion.Euler(0, 180, 0);
        float durationSeconds = getNextVariedTargetDuration();
        Tween tween = target.transform.DOMove(to, durationSeconds).SetEase(Ease.Linear).OnComplete(timeoutTarget);
        target.GetComponent<HittableObject>().AddTween(tween);
    }

    protected override void onTargetDiscard(GameObject target)
    {
        base.onTargetDiscard(target);
        DOTween.Kill(target.transform);
        target.GetComponent<Rigidbody>().useGravity = true;
    }

    protected override void onTargetHit(HittableObject target, RaycastHit hit)
    {
        int pointsForTargetHit = target.CalculateScore(hit);
        // A 10 gets the X mark; 9 or more is yellow, 0 red, and the rest white.
        string specialAddition = pointsForTargetHit == 10? "X" : null;
        Color tileColor = GaltedorColors.GALTEDOR_WHITE;
        if (pointsForTargetHit >= 9)
        {
            tileColor = GaltedorColors.GALTEDOR_YELLOW;
        }
        else if (pointsForTargetHit == 0)
        {
            tileColor = GaltedorColors.GALTEDOR_RED;
        }
        AddScore(pointsForTargetHit, specialAddition, tileColor);
        target.ApplyForceOnHit(hit.point, 10f);
        target.DisableFutureHits();
    }
}
