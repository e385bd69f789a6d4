using System.Collections.Generic;
using System.Threading.Tasks;
using Cysharp.Threading.Tasks;
using PelnoRo;

/// <summary>The library's questions to the player, asked with the game's modal dialog (<see cref="PopupUI"/>).</summary>
public class UnityCoreUI : ICoreUI
{
    public Task<bool> ConfirmAsync(string message, string title, string yesLabel = "Yes", string noLabel = "No") =>
        PopupUI.YesNo(message, title, yesStr: yesLabel, noStr: noLabel).AsTask();

    /// <summary>The chosen option, or null when the player cancels. <paramref name="defaultOption"/> is preselected
    /// when it is one of the options, else the option at <paramref name="defaultIndex"/>.</summary>
    public Task<string> SelectFromDropdownAsync(string message, string title, List<string> options, string defaultOption, int defaultIndex)
    {
        int preselected = options != null && defaultOption != null && options.Contains(defaultOption) ? options.IndexOf(defaultOption) : defaultIndex;
        return PopupUI.GetDropdownSelection(message, title, options, null, preselected).AsTask();
    }
}
