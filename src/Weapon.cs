/*
 * Asset for a placeable weapon: prefab, production interval, random-draw weight, name and queue
 * icon.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "NewWeapon", menuName = "Tower Defense/Weapon")]
public class Weapon : ScriptableObject
{
    public GameObject weapon;
    public float productionRate;
    public float chance;
    public string weaponName;
    public Sprite icon;
}
