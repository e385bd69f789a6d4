using UnityEngine;
using TMPro;

[RequireComponent(typeof(TMP_InputField))]
public class EnhancedInputField : MonoBehaviour
{
    private TMP_InputField inputField;
    
    void Awake()
    {
        inputField = GetComponent<TMP_InputField>();
        
        // Add mobile clipboard menu if on mobile
        if (!GetComponent<MobileClipboardMenu>() && ShouldAddClipboardMenu)
        {
            gameObject.AddComponent<MobileClipboardMenu>();
        }
    }
    
    private static bool ShouldAddClipboardMenu
    {
        get
        {
            #if UNITY_ANDROID || UNITY_IOS
                return true;
            #elif UNITY_EDITOR && !UNITY_STANDALONE_OSX
                return true; // For testing in editor
            #else
                return false;
            #endif
        }
    }
    
    void Update()
    {
        // Handle Cmd/Ctrl+Backspace for deleting last word
        if (inputField.isFocused && 
            (Input.GetKey(KeyCode.LeftControl) || 
             Input.GetKey(KeyCode.RightControl) ||
             Input.GetKey(KeyCode.LeftCommand) ||
             Input.GetKey(KeyCode.RightCommand)))
        {
            if (Input.GetKeyDown(KeyCode.Backspace))
            {
                DeleteLastWord();
            }
        }
    }
    
    private void DeleteLastWord()
    {
        if (string.IsNullOrEmpty(inputField.text)) return;
        
        int caretPosition = inputField.caretPosition;
        string text = inputField.text;
        
        // If at the beginning, do nothing
        if (caretPosition == 0) return;
        
        // Find the start of the current word (skip spaces first)
        int wordStart = caretPosition - 1;
        while (wordStart >= 0 && char.IsWhiteSpace(text[wordStart]))
        {
            wordStart--;
        }
        
        // Find the beginning of the word
        while (wordStart >= 0 && !char.IsWhiteSpace(text[wordStart]))
        {
            wordStart--;
        }
        wordStart++; // Move to first character of the word
        
        // Delete from wordStart to caretPosition
        if (wordStart < caretPosition)
        {
            string newText = text.Substring(0, wordStart) + text.Substring(caretPosition);
            inputField.text = newText;
            inputField.caretPosition = wordStart;
            inputField.ForceLabelUpdate();
        }
    }

}
