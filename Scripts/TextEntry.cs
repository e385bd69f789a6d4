/*
 * Fills a title label and a content label with the given strings.
 */
using TMPro;
using UnityEngine;

public class TextEntry : MonoBehaviour
{
    [SerializeField] TMP_Text titleText;
    [SerializeField] TMP_Text contentText;

    public void Set(string title, string content)
    {
        titleText.text = title;
        contentText.text = content;
    }
}
