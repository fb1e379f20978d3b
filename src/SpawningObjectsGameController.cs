/*
 * Base for games that show one target at a time with a countdown between targets. OnGameStart
 * reads timing parameters, shuffles the per-shot speed factors and spawns the first target, which
 * subclasses place in onAfterSpawn. Each arrow impact goes to onTargetHit or onTargetMiss and
 * applies active power-ups, then discards the target. Discarding either finishes the game or
 * restarts the countdown that Update runs down to the next spawn. A target left standing is
 * removed through timeoutTarget, either by the countdown or by a subclass.
 */
using System;
using DG.Tweening;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public abstract class SpawningObjectsGameController : GameController
{
    protected float targetSpawnInterval;
    protected float targetSpawnIntervalTimeout;
    protected float targetActiveDuration;
    protected float targetSize;

    public GameObject SpawnPrefab;
    /// <summary>
    /// Countdown in seconds. At or below 0 it is idle, and it stays at -1 until the first discard.
    /// </summary>
    private float timeUntilNextSpawn = -1;

    protected GameObject activeTarget;

    private List<float> variedTargetSpeeds;

    protected abstract void onAfterSpawn(GameObject target);

    protected virtual float RespawnDurationAfterTimeout => targetSpawnIntervalTimeout;
    protected virtual float RespawnDurationAfterArrow => targetSpawnInterval;

    public void Update()
    {
        base.Update();

        if (!PauseManager.Instance.IsPaused && timeUntilNextSpawn > 0)
        {
            if (Input.GetKeyDown(KeyCode.Return))
            {
                // Pressing Return restarts the countdown at the configured delay.
                timeUntilNextSpawn = Singleton<GlobalSettings>.Instance.DelaySpawnAfterKeyPress;
            }

            // Shows whole seconds rounded up, so 1.2 seconds left shows 2.
            scoreboard.SetMiscText(Math.Ceiling(timeUntilNextSpawn).ToString());

            timeUntilNextSpawn -= Time.deltaTime;
            if (timeUntilNextSpawn <= 0)
            {
                // On expiry, a target still present is timed out. Otherwise the game ends if no
                // shots remain, or the next target spawns.
                if (activeTarget){
                    timeoutTarget();
                } else if (!HasMoreShots) {
                    FinishGame();
                } else {
                    onSpawnTick();
                }
            }
            
        }

        if (timeUntilNextSpawn<=0)
        {
            scoreboard.SetMiscText("");
        } 
    }

    public override void OnGameStart(StartGameMessageArgs gameArgs)
    {
        base.OnGameStart(gameArgs);


        targetSpawnInterval = gameArgs.GetFloatOrDefault("targetSpawnInterval", GameConstants.TARGET_SPAWN_INTERVAL_SECONDS_DEFAULT);
        // Unless given, the post-timeout interval is never longer than the spawn interval.
        targetSpawnIntervalTimeout = gameArgs.GetFloatOrDefault("targetSpawnIntervalTimeout", Math.Min(GameConstants.TARGET_SPAWN_INTERVAL_AFTER_TIMEOUT_SECONDS_DEFAULT, targetSpawnInterval));
        targetActiveDuration = gameArgs.GetFloatOrDefault("targetActiveDuration", GameConstants.TARGET_ACTIVE_DURATION_SECONDS_DEFAULT);
        targetSize = gameArgs.GetFloatOrDefault("targetSize", 1);

        variedTargetSpeeds = new List<float>();
        // Takes the first numArrows entries of the speed factor table, one factor per shot.
        for (int i = 0; i < numArrows; i++)
        {
            variedTargetSpeeds.Add(GameConstants.TARGET_SPEED_VARIATION_FACTORS[i]);
        }
        variedTargetSpeeds = variedTargetSpeeds.OrderBy(x => random.Next()).ToList();   // List der Speed-Faktoren durchmischen

        onSpawnTick();
    }

    protected virtual void onSpawnTick()
    {
        spawnTarget();
    }

    protected virtual void spawnTarget()
    {
        // The target spawns at the origin under spawnedObjects with zero scale and grows to
        // targetSize in 0.1 s. onAfterSpawn then moves it into place.
        activeTarget = Instantiate(SpawnPrefab, new Vector3(0,0,0), Quaternion.identity, spawnedObjects.transform);
        activeTarget.transform.localScale = Vector3.zero;
        activeTarget.transform.DOScale(new Vector3(targetSize, targetSize, targetSize), 0.1f);

        onAfterSpawn(activeTarget);
    }

    protected virtual void onTargetHit(HittableObject target, RaycastHit hit)
    {
        int targetScore = target.CalculateScore(hit);
        AddScore(targetScore);
    }

    protected virtual void onTargetMiss(GameObject activeTarget, RaycastHit hit)
    {
        AddScore(0, null, GaltedorColors.GALTEDOR_RED);
    }

    protected virtual void onTargetTimeout(GameObject activeTarget)
    {
        AddScore(0, null, GaltedorColors.GALTEDOR_RED);
    }

    protected virtual void onTargetDiscard(GameObject target)
    {
       
    }

    protected void RestartSpawnTimer(float? fixedTime = null)
    {
        if (!fixedTime.HasValue){
            timeUntilNextSpawn = RespawnDurationAfterArrow;            
        } else {
            timeUntilNextSpawn = fixedTime.Value;
        }
        
    }
    public override void OnArrowImpact(Vector2 hitPositionScreen)
    {
        base.OnArrowImpact(hitPositionScreen);

        HittableObject hitObject;
        RaycastHit hit;
        if (FindObjectAtImpact(hitPositionScreen, out hitObject, out hit, 0))
        {
            onTargetHit(hitObject, hit);
        } else if (activeTarget)
        {
            onTargetMiss(activeTarget, hit);
        }

        // Power-ups act only when the arrow hit an object, and never on themselves.
        foreach (HittablePowerUp pu in powerUps)
        {
            if (pu.IsActive && hitObject!=null && pu.gameObject != hitObject.gameObject)
            {
                pu.Use(hitObject.gameObject, hit);
            }
        }
        
        // Any arrow ends the current target, whether it hit or missed.
        if (activeTarget)
        {
            discardActiveTarget();
        }        
    }

    private void discardActiveTarget()
    {
        onTargetDiscard(activeTarget);

        activeTarget = null;
    
        // Finishes the game when no shots are left, and otherwise waits RespawnDurationAfterArrow.
        if (!HasMoreShots) {
            FinishGame();
        } else {
            RestartSpawnTimer();
        }
    }

    protected void timeoutTarget()
    {
        onTargetTimeout(activeTarget);
        discardActiveTarget();
        // Runs after the discard so the timeout delay overrides the arrow respawn delay set there.
        RestartSpawnTimer(RespawnDurationAfterTimeout);
    } 

    protected float getNextVariedTargetDuration()
    {
        // Gives the duration for the active player's current shot, with shotsTaken indexing the
        // shuffled list. For example, 4 s with a factor of 1.5 gives 6 s.
        return targetActiveDuration*variedTargetSpeeds[activePlayer.shotsTaken];
    }

}
