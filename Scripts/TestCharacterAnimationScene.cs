/*
 * Builds a test scene in which two characters get copies of one model prefab scaled to given
 * heights, the player is turned to face the NPC, and a UI button switches the player's walking
 * animation parameter on and off while updating its own label.
 */
using Gameplay.Animations.Playables;
using UnityEngine;
using UnityEngine.UI;

public class TestCharacterAnimationScene : MonoBehaviour
{
    public GameObject Player;
    public GameObject NPC;
    public GameObject ModelPrefab;
    public Button WalkingButton;
    
    private CharacterAnimationPlayer animPlayer;
    private bool walking;
    
    void Start()
    {
        LoadModel(Player, 1.75f);
        LoadModel(NPC, 1.8f);
        
        animPlayer = Player.GetComponentInChildren<CharacterAnimationPlayer>();

        // Unity's overloaded null check is used, so a missing component is added even when
        // GetComponent returns a fake-null object.
        FacingController tryFacingComponent = Player.GetComponent<FacingController>();
        if (tryFacingComponent == null)
            tryFacingComponent = Player.AddComponent<FacingController>();
        tryFacingComponent.LookAt(NPC.transform);
        
        WalkingButton.onClick.AddListener(ToggleWalking);
    }
    
    /// <summary>
    /// Scales the character root so the skinned mesh's world height matches desiredHeight. For
    /// example, a mesh 0.875 tall with a target of 1.75 multiplies the scale by 2. Heights of 0.01
    /// or less are not rescaled, and if no skinned renderer is found the method returns before the
    /// character is activated.
    /// </summary>
    void LoadModel(GameObject character, float desiredHeight)
    {
        GameObject newModel = Instantiate(ModelPrefab, character.transform);
        newModel.SetActive(true);
        
        HumanoidUtility.SetupAsHuman(character);
        
        UnityEngine.SkinnedMeshRenderer renderer = character.GetComponentInChildren<UnityEngine.SkinnedMeshRenderer>();
        if (renderer == null)
            return;
        
        UnityEngine.Bounds bounds = BoundsUtils.GetTightBoundsWorld(renderer);
        if (bounds.size.y > 0.01f)
        {
            character.transform.localScale *= desiredHeight/bounds.size.y;
        }
        
        character.SetActive(true);
    }
    
    void ToggleWalking()
    {
        walking = !walking;
        // The animation player found in Start receives the new walking state, and the button label
        // is updated to offer the opposite action.
        animPlayer.Params.SetBool(CharacterAnimParamIds.Walking, walking);
        WalkingButton.GetComponentInChildren<TMPro.TextMeshProUGUI>().text = walking ? "Stop Walking" : "Set Walking";
    }
}
