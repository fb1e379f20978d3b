/*
 * Mirrors the front of the WeaponManager queue into a fixed set of slots, showing each entry's
 * icon and name; slots past the queue's end show emptySprite and "Empty".
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class WeaponQueueUi : MonoBehaviour
{
    public WeaponManager weaponmanager;
    public WeaponSlotUI[] weaponSlotUi;
    public Sprite emptySprite;

    private void Start()
    {
        UpdateWeaponQueue();
    }

    public void UpdateWeaponQueue()
    {
        for (int i = 0; i < weaponSlotUi.Length; i++)
        {
            // Queue entries beyond the slot count are not shown.
            if (i < weaponmanager.weaponQueue.Count)
            {
                weaponSlotUi[i].image.sprite = weaponmanager.weaponQueue[i].icon;
                weaponSlotUi[i].text.text = weaponmanager.weaponQueue[i].weaponName;
            }
            else
            {
                weaponSlotUi[i].image.sprite = emptySprite;
                weaponSlotUi[i].text.text = "Empty";
            }
        }
    }
}

public class WeaponSlotUI : MonoBehaviour
{
    public Image image;
    public TMP_Text text;
}
