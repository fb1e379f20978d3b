/*
 * The queue of Weapon assets is filled on fixed per-type timers or, in random mode, kept at five
 * by weighted draws that replace each used entry. FireRayFromMouse spawns the front weapon's
 * prefab where a screen ray hits and drops it from the queue. The manager also tracks live Tesla
 * coils and builds a connector from a new coil to each existing one. Every queue change refreshes
 * the UI.
 */
using System.Collections.Generic;
using UnityEngine;

public class WeaponManager : MonoBehaviour
{
    public List<Weapon> weaponQueue = new List<Weapon>();

    /// <summary>
    /// Maintained by TeslaCoil on enable and disable.
    /// </summary>
    [HideInInspector] public List<GameObject> teslaCoils = new List<GameObject>();

    public WeaponQueueUi queueUi;
    public bool randomWeapons;

    #region Weapons
    [Header("Weapons")]
    public Weapon explosioShot;
    public Weapon turret;
    public Weapon turtleMine;
    public Weapon teslaCoil;
    public GameObject teslaConnector;
    #endregion

    #region StartFunction
    private void Start()
    {
        if (!randomWeapons)
        {
            // Invoked by method name, so these strings must match the private methods. The
            // explosion shot first arrives after 6 s and the others after productionRate + 5; a
            // turret with rate 20, for example, arrives at 25 s, 45 s and 65 s.
            InvokeRepeating("AddExplosioShot", 6f, explosioShot.productionRate);
            InvokeRepeating("AddTurtleMine", turtleMine.productionRate + 5, turtleMine.productionRate);
            InvokeRepeating("AddTurret", turret.productionRate + 5, turret.productionRate);
            InvokeRepeating("AddTeslaCoils", teslaCoil.productionRate + 5, teslaCoil.productionRate);
        }
        else
        {
            // Create 5 Weapons at start
            while(weaponQueue.Count < 5)
            {
                CreateRandomWeapon();
            }
        }

    }
    #endregion

    #region Add/RemoveWeaponstoQueue

    private void CreateRandomWeapon()
    {
        // Generate a random number between 0 and the sum of all probabilities
        float totalProbability = explosioShot.chance + turret.chance + turtleMine.chance + teslaCoil.chance;
        // Weighted pick: with chances 4, 3, 2 and 1 the total is 10, and values below 4 give the
        // explosion shot, below 7 the turret, below 9 the mine, otherwise the coil.
        float randomValue = Random.Range(0f, totalProbability);

        // Determine which weapon comes based on the random value
        if (randomValue < explosioShot.chance)
        {
            weaponQueue.Add(explosioShot);
        }
        else if (randomValue < explosioShot.chance + turret.chance)
        {
            weaponQueue.Add(turret);
        }
        else if (randomValue < explosioShot.chance + turret.chance + turtleMine.chance)
        {
            weaponQueue.Add(turtleMine);
        }
        else
        {
            weaponQueue.Add(teslaCoil);
        }
        queueUi.UpdateWeaponQueue();
    }

    private void AddExplosioShot()
    {
        weaponQueue.Add(explosioShot);
        queueUi.UpdateWeaponQueue();
    }
    private void AddTurtleMine()
    {
        weaponQueue.Add(turtleMine);
        queueUi.UpdateWeaponQueue();
    }
    private void AddTurret()
    {
        weaponQueue.Add(turret);
        queueUi.UpdateWeaponQueue();
    }
    private void AddTeslaCoils()
    {
        weaponQueue.Add(teslaCoil);
        queueUi.UpdateWeaponQueue();
    }

    private void RemoveWeapon()
    {
        // Removes the front entry; FireRayFromMouse only reaches here with a non-empty queue.
        weaponQueue.Remove(weaponQueue[0]);

        Debug.Log("Weapon Removed");

        // Replacement happens only in random mode; timer mode relies on timed refills.
        if (randomWeapons) CreateRandomWeapon(); // spawns a new one in queue
        queueUi.UpdateWeaponQueue();
    }
    #endregion

    public void FireRayFromMouse(Vector2 hitPosition)
    {
        // Checks if the raycast hits the wanted area and if there is a weapon to be spawned_
        if (Physics.Raycast(Camera.main.ScreenPointToRay(hitPosition), out RaycastHit hit) && weaponQueue.Count > 0)
        {
            SpawnWeapon(weaponQueue[0].weapon, hit.point);
        }
    }

    private void SpawnWeapon(GameObject weapon, Vector3 position)
    {
        // Spawns the Weapon on the raycasts position
        Instantiate(weapon, position, Quaternion.identity);
        // The front entry is still present at this refresh; RemoveWeapon refreshes the UI again
        // after removing it.
        queueUi.UpdateWeaponQueue();
        RemoveWeapon();
    }

    public void BuildTeslaConnection(GameObject newTeslaCoil)
    {
        // Checks if there are two TeslaCoils or more to build a Connection
        if(teslaCoils.Count >= 2)
        {
            // Called after the new coil is listed, so a coil joining n others creates n
            // connectors.
            foreach (GameObject coil in teslaCoils)
            {
                if(coil != newTeslaCoil)
                {
                    CreateColliderBetween(newTeslaCoil, coil);
                }
            }
        }
    }

    // Builds the Collider and sets the length between the TeslaCoils
    private void CreateColliderBetween(GameObject newTeslaCoil, GameObject coil)
    {
        // Example: coils at (0,0,0) and (6,0,8) give centre (3,0,4) and distance 10, so the box
        // becomes 2 by 2 by 10 along its forward axis.
        Vector3 position = (newTeslaCoil.transform.position + coil.transform.position) / 2;

        Vector3 direction = coil.transform.position - newTeslaCoil.transform.position;
        float distance = direction.magnitude;

        GameObject teslaConnection = Instantiate(teslaConnector, position, Quaternion.identity);

        // LookRotation points the local z axis along the coil line, which is why the box length
        // goes in size.z.
        teslaConnection.transform.rotation = Quaternion.LookRotation(direction);

        BoxCollider rectColl = teslaConnection.GetComponent<BoxCollider>();

        if(rectColl != null)
        {
            rectColl.size = new Vector3(2, 2, distance);
        }

        TeslaConnector teslaConnectorC = teslaConnection.GetComponent<TeslaConnector>();

        if (teslaConnectorC != null)
        {
            teslaConnectorC.coilA = newTeslaCoil;
            teslaConnectorC.coilB = coil;
        }
    }
}
