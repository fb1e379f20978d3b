/*
 * Flies dragons across the view in straight lines and scores arrow hits, with power-ups that
 * change how hits play out. onAfterSpawn starts each dragon just outside one side edge and tweens
 * it to the other side, timing it out when the tween ends. onTargetHit scores the hit, handles a
 * power-up hit and applies active power-ups to the hit object. onTargetDiscard speeds a discarded
 * dragon off-screen before destroying it.
 */
using DG.Tweening;
using UnityEngine;

public class FlyingDragons : SpawningObjectsGameController
{
    private float gamePlane = 5f;

    protected override int numArrows
    {
        get
        {
            return 6;
        }
    }

    public override void OnGameStart(StartGameMessageArgs gameArgs)
    {
        base.OnGameStart(gameArgs);

        Vector3 min = new Vector3(509.18f, 262.07f, 251.31f);
        Vector3 max = new Vector3(491.03f, 262.04f, 255.47f);
        // One random value places the rock on the straight segment between the two points.
        Vector3 randomVec3 = min + Random.value * (max - min);

        GameObject.Find("PowerUpRock").transform.position = randomVec3;
    }

    protected override void onAfterSpawn(GameObject target)
    {
        var mainCamera = Camera.main;

        // With targetSize 1, heights range from 0.05 to 0.65 of the view.
        var effectiveTargetSize = (2 - targetSize);
        float yRange1 = effectiveTargetSize * 0.050f;
        float yRange2 = 0.9f - targetSize / 4f;

        // Start and end get separate random heights, so paths can slope.
        var left = new Vector3(-0.15f, yRange1 + Random.value * (yRange2 - yRange1), gamePlane);
        var right = new Vector3(1.15f, yRange1 + Random.value * (yRange2 - yRange1), gamePlane);
        Vector3 start, end;

        if(UnityEngine.Random.Range(0, 2) == 0)
        {
            start = left;
            end = right;
        }
        else
        {
            start = right;
            end = left;
        }

        var startWorld = mainCamera.ViewportToWorldPoint(start);
        var endWorld = mainCamera.ViewportToWorldPoint(end);
        target.transform.position = startWorld;
        target.transform.LookAt(endWorld);

        target.GetComponentInChildren<Animator>().SetBool("IsMoving", true);

        foreach (var powerUp in this.powerUps)
        {
            if (powerUp.IsActive)
            {
                target.GetComponent<FlyingDragon>().MakeSpecial();
            }
        }

        var tween = target.transform.DOMove(endWorld, this.getNextVariedTargetDuration()).SetEase(Ease.Linear);
        // Values above 1 shorten the flight.
        tween.timeScale *= target.GetComponent<FlyingDragon>().SpeedScaleFactor;
        tween.OnComplete(this.timeoutTarget);

        target.GetComponent<HittableObject>().AddTween(tween);
    }

    protected override void onTargetHit(HittableObject target, RaycastHit hit)
    {
        target.OnHit(hit);
        int score = target.CalculateScore(hit);
        // A power-up hit scores only with no active target and no power-up taken yet; otherwise
        // the method returns before applying power-ups.
        if (target is HittablePowerUp && this.activeTarget == null)
        {
            if (this.isPowerUp)
            {
                return;
            }
            else
            {
                this.isPowerUp = true;
                this.AddScore(score, null, GaltedorColors.GALTEDOR_GREEN, true);
            }
        }
        else
        {
            this.AddScore(score);
        }

        foreach (HittablePowerUp powerUp in this.powerUps)
        {
            if (powerUp != target)
            {
                if (powerUp.IsActive)
                {
                    powerUp.Use(target.gameObject, hit);
                }
            }
        }
    }

    protected override void onTargetTimeout(GameObject activeTarget)
    {
        base.onTargetTimeout(activeTarget);

        Destroy(activeTarget, 1);
    }
    private bool isPowerUp;

    protected override void onTargetDiscard(GameObject target)
    {
        var hittable = target.GetComponent<HittableObject>();
        hittable.DisableFutureHits();
        if (hittable.tweens.Count > 0)
        {
            hittable.SpeedUpTweens(10);
            // Replaces the tween's completion callback, so the dragon is destroyed instead of
            // timed out; without tweens it is not destroyed here.
            hittable.tweens[0].OnComplete(() => this.discardAfterMove(target));
        }
    }

    private void discardAfterMove(GameObject obj)
    {
        Destroy(obj);
    }


}
