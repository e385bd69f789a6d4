/*
 * A scene singleton that gives other code access to the endings gallery. Awake builds one
 * controller from the document root and the template. Both Open methods forward to that
 * controller, so they depend on Awake having already run.
 */
using System.Collections.Generic;
using UI.Internal.EndingsGallery;
using UnityEngine;
using UnityEngine.UIElements;
using Utils;

public class EndingsGalleryUI : Singleton<EndingsGalleryUI>
{
    [Tooltip("UIDocument whose root acts as the modal layer.")]
    [SerializeField] private UIDocument document;
    [Tooltip("UXML template (EndingsGallery.uxml) cloned for each Open call.")]
    [SerializeField] private VisualTreeAsset template;

    private EndingsGalleryController controller;

    private void Awake()
    {
        controller = new EndingsGalleryController(document.rootVisualElement, template);
    }

    public void OpenForCurrentGame() => controller.ShowForCurrentGame();
    public void OpenForGame(AIGameDefinition gameDef, IReadOnlyCollection<int> reachedIndices, Sprite[] badgesByIndex)
        => controller.ShowForGame(gameDef, reachedIndices, badgesByIndex);
}
