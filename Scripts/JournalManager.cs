/// <summary>
/// Appends lines to the current game's journal and silently ignores blank input or a missing game.
/// The speech and action helpers put in the display name from GameManager and fall back to the raw
/// name.
/// </summary>
public static class JournalManager
{
    public static void AddEntry(string entry)
    {
        if (string.IsNullOrWhiteSpace(entry))
            return;

        var game = AIGameDefinition.CurrentGame;
        if (game == null)
            return;

        game.JournalEntries.Add(entry);
    }

    public static void AddSpeechEntry(string characterName, string speech)
    {
        if (string.IsNullOrWhiteSpace(characterName) || string.IsNullOrWhiteSpace(speech))
            return;

        var visualName = GameManager.Obj?.GetVisualName(characterName) ?? characterName;
        AddEntry($"{visualName}: {speech}");
    }

    public static void AddActionEntry(string actionPastTense, string targetName)
    {
        if (string.IsNullOrWhiteSpace(actionPastTense) || string.IsNullOrWhiteSpace(targetName))
            return;

        var visualName = GameManager.Obj?.GetVisualName(targetName) ?? targetName;
        // E.g. AddActionEntry("opened", "box") with no visual name gives "Player opened box".
        AddEntry($"Player {actionPastTense} {visualName}");
    }
}
