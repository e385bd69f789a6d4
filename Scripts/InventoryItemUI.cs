/*
 * Holds references to an inventory entry's background and frame images, with no behaviour.
 */
using LanriNia;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using LanriNia;
using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.UI;
using Utils;

public class InventoryItemUI : MonoBehaviour
{
    public Image BackgroundImage;
    public Image FrameImage;
}
