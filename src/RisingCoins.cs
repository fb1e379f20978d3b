/*
 * Spawns coins that rise vertically along fixed z lanes and scores hits on them by region.
 * OnGameStart computes one jittered lane per arrow and picks coin materials before calling the
 * base start, which spawns the first coin at once. Each spawn takes a random unused lane and
 * tweens the coin upward, timing it out when the tween completes. A ring hit pins the coin to the
 * wall for 5 points, and any other hit splits it and leaves a nail for 10. Discarded coins fall
 * under gravity, and missed or timed-out ones are destroyed after 5 seconds.
 */
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;

public class RisingCoins : SpawningObjectsGameController
{
    public GameObject NailPrefab;

    private GameObject wall;

    private List<float> coinZPositions;

    private string materialRing = "Materials/Coin/old/galtedor copper old";
    private string materialInner = "Materials/Coin/old/galtedor silver old";

    public override void OnGameStart(StartGameMessageArgs gameArgs)
    {
        // This local value has a default of 0.5 and is used only for lane jitter. The base class
        // reads its own targetSize field with a default of 1.
        float targetSize = gameArgs.floatParameters.ContainsKey("targetSize") ? gameArgs.floatParameters["targetSize"] : .5f;

        coinZPositions = new List<float>();

        float fieldlength = 8;
        // For 10 arrows at default size, lanes sit every 8/9 ≈ 0.89 units from -4 to 4, each
        // shifted by up to ±(0.6 - 0.5) × 2 = ±0.2.
        float intervalDist = fieldlength / (numArrows - 1);
        float maxIntervalDeviatingDist = (.6f - targetSize) * 2;

        for (int i = 0; i < numArrows; i++)
        {
            //Random between -1 and 1
            float devRandom = (Random.value*2) - 1;

            coinZPositions.Add(-4 + i*intervalDist + devRandom*maxIntervalDeviatingDist);
        }

        int parameterGroup;
        // A missing key leaves 0, which falls to default and keeps the field's materials.
        gameArgs.intParameters.TryGetValue("parameterGroup", out parameterGroup);
        switch (parameterGroup)
        {
            case 1: materialRing = "Materials/Coin/old/galtedor copper old"; materialInner = "Materials/Coin/old/galtedor silver old"; break;
            case 2: materialRing = "Materials/Coin/old/galtedor copper old"; materialInner = "Materials/Coin/old/galtedor gold old"; break;
            case 3: materialRing = "Materials/Coin/old/galtedor silver old"; materialInner = "Materials/Coin/old/galtedor gold old"; break;
            case 4: materialRing = "Materials/Coin/new/galtedor silver new"; materialInner = "Materials/Coin/new/galtedor gold new"; break;
            default:break;
        }

        wall = GameObject.Find("WoodenTargetWall");

        // This must come last, because the base start spawns a coin immediately and that coin
        // needs the lanes and materials.
        base.OnGameStart(gameArgs);
    }

    protected override void onAfterSpawn(GameObject target)
    {
        // Once every lane is used, a coin keeps its spawn position and gets no rise tween.
        if (coinZPositions.Count <= 0) 
            return;
        
        int zPosIndex = Random.Range(0, coinZPositions.Count);

        float zPos = coinZPositions[zPosIndex];

        // Removing the lane means each lane serves one coin per game.
        coinZPositions.RemoveAt(zPosIndex);

        Vector3 startPos = new Vector3(-1.5f, -2, zPos);
        target.transform.position = startPos;

        Vector3 endPos = new Vector3(-1.5f, 5.8f, zPos);
        target.transform.rotation = Quaternion.Euler(0, 90, 0);
        SplitableCoin splitableCoin = target.GetComponent<SplitableCoin>();
        splitableCoin.setMaterial(materialRing, materialInner);
        // The tween is registered with the coin so StopTweens on discard halts it. Reaching the
        // top calls timeoutTarget.
        splitableCoin.AddTween(target.transform.DOMove(endPos, getNextVariedTargetDuration()).SetEase(Ease.Linear).OnComplete(timeoutTarget));
    }

    protected override void onTargetHit(HittableObject target, RaycastHit hit)
    {
        SplitableCoin splitableCoin = (SplitableCoin) target;
        if (splitableCoin.IsRingHit(hit))
        {
            splitableCoin.FixAtWall(wall, hit);
            AddScore(5);
        }
        else
        {
            splitableCoin.Split(hit.point,30,1.0f);
            Vector3 camToHitNormalized = (hit.point - Camera.main.transform.position).normalized;
            GameObject nail = Instantiate(NailPrefab, hit.point, Quaternion.LookRotation(camToHitNormalized));
            AddScore(10, null, GaltedorColors.GALTEDOR_YELLOW);
            AddSpawnedObject(nail);
        }
        
        // Turning triggers into solid colliders makes the pinned or split pieces collide
        // physically.
        foreach (Collider collider in target.GetComponentsInChildren<Collider>())
        {
            collider.isTrigger = false;
        }
    }

    protected override void onTargetMiss(GameObject activeTarget, RaycastHit hit)
    {
        base.onTargetMiss(activeTarget, hit);
        Destroy(activeTarget, 5);
    }

    protected override void onTargetTimeout(GameObject activeTarget)
    {
        base.onTargetTimeout(activeTarget);
        Destroy(activeTarget, 5);
    }

    protected override void onTargetDiscard(GameObject target)
    {
        base.onTargetDiscard(target);
        // This runs after every arrow or timeout: the coin takes no further hits, its rise stops,
        // and gravity acts on every rigidbody in it.
        HittableObject hittableObject = target.GetComponent<HittableObject>();
        hittableObject.DisableFutureHits();
        hittableObject.StopTweens();
        foreach(Rigidbody rb in target.GetComponentsInChildren<Rigidbody>())
        {
            rb.useGravity = true;
        }
    }
}
