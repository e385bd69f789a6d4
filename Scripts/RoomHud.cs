/*
 * Regen destroys the first UnityRoom found in the scene, if there is one, then hides this HUD.
 */
using TMPro;
using UnityEngine;
using Input = UnityEngine.Input;

public class RoomHud : Singleton<RoomHud>
{
    public void Regen()
    {
        UnityRoom room = FindFirstObjectByType<UnityRoom>();

        if (room != null)
        {
            Destroy(room.gameObject);
        }

        gameObject.SetActive(false);
    }

}
