/*
 * Player structure whose death sets NerfV1.isFinishGame, then destroys itself.
 */
using UnityEngine;

public class Base : Player
{
    public override void Die()
    {
        NerfV1.isFinishGame = true;
        Destroy(gameObject);
    }
}
