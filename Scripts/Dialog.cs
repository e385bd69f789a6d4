using UnityEngine;

/// <summary>
/// Base for uGUI dialogs that take the screen's attention. The newest one started is
/// <see cref="CurrentDialog"/> until it is destroyed; closing a dialog means destroying its object.
/// </summary>
public class Dialog : MonoBehaviour
{
    /// <summary>The dialog open now, or null.</summary>
    public static Dialog CurrentDialog;

    protected virtual void Start()
    {
        CurrentDialog = this;
    }

    protected virtual void OnDestroy()
    {
        if (CurrentDialog == this)
            CurrentDialog = null;
    }
}
