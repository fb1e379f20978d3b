/*
 * Runs one round on top of GameController. Camera arrow hits go to the weapon manager, pausing
 * freezes time and clears arrow markers, and the base's health shows on the scoreboard as a
 * coloured percentage. When the static end flag is seen in Update, enemies and non-base structures
 * are destroyed before finishing the game.
 */
using System.Linq;
using UnityEngine;

/// <summary>
/// Nerf-V1游戏控制器
/// </summary>
public class NerfV1 : GameController
{

    public WeaponManager weaponManager;
    private GameObject goArrowDetection;            // 弓箭检测物体
    private ArrowDetectionController arrowDetectionController;  // 弓箭检测控制器

    /// <summary>
    /// Static, so it is shared by every instance; this class only reads it and resets it to false.
    /// </summary>
    public static bool isFinishGame = false;                     // 是否结束游戏标志
    private Base baseHp;
    // Use this for initialization
    void Start()
    {
        weaponManager = GameObject.Find("WeaponManager").GetComponent<WeaponManager>();
    }

    // Update is called once per frame
    void Update()
    {
        base.Update();
        if (isFinishGame)
        {
            EndGame();
        }
        // Passing true rewrites the health text every frame, whether or not the value changed.
        UpdateHpUI(true);
    }

    public override void OnGameLoaded(StartGameMessageArgs gameArgs)
    {
        Debug.Log("cs___ OnGameLoaded");
        // 游戏基础结构和角色加入后再加载关卡
        base.OnGameLoaded(gameArgs);
        goArrowDetection = GameObject.Find("ArrowDetection");
        arrowDetectionController = goArrowDetection.GetComponent<ArrowDetectionController>();

        // 获取场景中的 Base
        if (!baseHp) baseHp = GameObject.Find("Base")?.GetComponent<Base>();
        UpdateHpUI(true); // 赋值后先刷一次
    }


    // 相机画面箭头击中检测
    public override void OnArrowImpact(Vector2 hitPositionScreen)
    {
        if (isFinishGame)
        {
            // Once the end flag is raised, impacts never reach the base class or the weapon
            // manager.
            return;
        }
        base.OnArrowImpact(hitPositionScreen);
        weaponManager.FireRayFromMouse(hitPositionScreen);              // 委托给武器管理器处理射击
    }

    // 游戏暂停
    protected override void OnPauseChanged(bool isPaused)
    {
        base.OnPauseChanged(isPaused);
        if (isPaused)
        {
            Time.timeScale = 0f;
            arrowDetectionController.ResetArrowMarkers();
        }
        else
            Time.timeScale = 1f;
    }

    void EndGame()
    {
        // If the game is already finished, only the flag is cleared, so the cleanup and FinishGame
        // run once.
        if (gameFinished)
        {
            isFinishGame = false;
            return;
        }

        isFinishGame = false;

        // 销毁场上所有敌人
        foreach (var enemy in Enemy.AllEnemies.ToArray())
        {
            if (enemy != null)
                Destroy(enemy);
        }

        // 销毁场上所有玩家残骸（Watchtower/Wall）
        foreach (var row in Player.AllPlayerStructures.ToArray())
        {
            if (row != null && row.gameObject.name != "Base")
                Destroy(row.gameObject);
        }

        FinishGame();

        isFinishGame = false;
    }

    public void UpdateScore(int score)
    {
        playerOneResult.score += score;
    }



    int _lastShownHp = int.MinValue;

    void UpdateHpUI(bool force)
    {
        if (!scoreboard || !baseHp) return;

        // Rounds up, so 19.2 HP shows as 20% and is coloured yellow rather than red.
        int hpInt = Mathf.CeilToInt(baseHp.curHp);
        // The cached value only prevents a refresh when force is false.
        if (!force && hpInt == _lastShownHp) return;         // 没变就不刷新

        // 颜色阈值：<20 红色，<50 黄色，其余 绿色
        string color = hpInt < 20 ? "#FF3B30" : (hpInt < 50 ? "#FFCC00" : "#00FF00");

        scoreboard.SetMiscText($"<color={color}><b>{hpInt}%</b></color>");


        _lastShownHp = hpInt;
    }

}
