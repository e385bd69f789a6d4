/*
 * Builds a fixed sample Inspiration so the inspiration bar can be exercised without real data. One
 * new Inspiration is filled with eleven hard-coded entries: three characters, two relationships,
 * three goals and three locations. RecalculateScore is then called once before the object is
 * returned. Each call constructs a new object, so a caller can change the result without affecting
 * later calls. Within each category the Progress values go down from the first entry to the last.
 */
using AILib;

namespace InspirationBar.UIToolkit
{

/// <summary>
/// Creates placeholder inspiration data for testing the inspiration bar slider.
/// </summary>
public static class InspirationPlaceholderData
{
    /// <summary>
    /// Create placeholder inspiration entries for testing
    /// </summary>
    public static Inspiration CreatePlaceholder()
    {
        // A new instance is created on every call, and the entries are added to its
        // InspirationEntries list in the order they appear below.
        Inspiration inspiration = new Inspiration();
        
        // Characters (category 0)
        inspiration.InspirationEntries.Add(new InspirationEntry
        {
            Category = InspirationCategory.Character,
            Inspiration = "A brave knight named Sir Galahad who wields a legendary sword and protects the innocent",
            InspirationSummary = "Sir Galahad the Knight",
            Emojis = "⚔️🛡️",
            Progress = 45,
            CharacterName = "sir_galahad"
        });
        
        // Only Character entries set CharacterName, which is the name from the summary in
        // lowercase with words joined by underscores. Entries in the other categories leave it
        // unset.
        inspiration.InspirationEntries.Add(new InspirationEntry
        {
            Category = InspirationCategory.Character,
            Inspiration = "A wise wizard named Merlin who studies ancient magic and guides heroes on their quests",
            InspirationSummary = "Merlin the Wizard",
            Emojis = "🧙✨",
            Progress = 38,
            CharacterName = "merlin"
        });
        
        // This is the last character entry, and the Progress values for characters run 45, 38, 32
        // from first to last.
        inspiration.InspirationEntries.Add(new InspirationEntry
        {
            Category = InspirationCategory.Character,
            Inspiration = "A cunning rogue named Shadow who steals from the rich and helps the poor",
            InspirationSummary = "Shadow the Rogue",
            Emojis = "🗡️🌙",
            Progress = 32,
            CharacterName = "shadow"
        });
        
        // Relationships (category 1)
        inspiration.InspirationEntries.Add(new InspirationEntry
        {
            Category = InspirationCategory.Relationship,
            Inspiration = "Sir Galahad and Merlin share a deep mentor-student bond, with Merlin teaching Galahad about ancient prophecies",
            InspirationSummary = "Mentor Bond",
            Emojis = "🤝📚",
            Progress = 28
        });
        
        // Relationship entries name the characters above only inside their Inspiration text and do
        // not set CharacterName. Their Progress values, 28 and 25, are the lowest in the whole
        // set.
        inspiration.InspirationEntries.Add(new InspirationEntry
        {
            Category = InspirationCategory.Relationship,
            Inspiration = "Shadow and Galahad have a rivalry that slowly turns into mutual respect and friendship",
            InspirationSummary = "Rivalry to Friendship",
            Emojis = "⚔️💫",
            Progress = 25
        });
        
        // Goals (category 2)
        inspiration.InspirationEntries.Add(new InspirationEntry
        {
            Category = InspirationCategory.Goal,
            Inspiration = "Find the lost Crystal of Eternity hidden deep within the ancient ruins",
            InspirationSummary = "Find the Crystal",
            Emojis = "💎🏛️",
            Progress = 42
        });
        
        // Goal entries carry Progress values of 42, 35 and 30, in list order.
        inspiration.InspirationEntries.Add(new InspirationEntry
        {
            Category = InspirationCategory.Goal,
            Inspiration = "Defeat the dark sorcerer who threatens to plunge the kingdom into eternal darkness",
            InspirationSummary = "Defeat Dark Sorcerer",
            Emojis = "👹⚡",
            Progress = 35
        });
        
        // This is the last goal entry; after it the locations follow.
        inspiration.InspirationEntries.Add(new InspirationEntry
        {
            Category = InspirationCategory.Goal,
            Inspiration = "Restore peace to the warring kingdoms by uniting them under a common cause",
            InspirationSummary = "Unite Kingdoms",
            Emojis = "🕊️👑",
            Progress = 30
        });
        
        // Places (category 3)
        inspiration.InspirationEntries.Add(new InspirationEntry
        {
            Category = InspirationCategory.Location,
            Inspiration = "The mystical Forest of Whispers where ancient trees hold secrets and magical creatures roam",
            InspirationSummary = "Forest of Whispers",
            Emojis = "🌲🔮",
            Progress = 40
        });
        
        // Location entries carry Progress values of 40, 33 and 27, in list order.
        inspiration.InspirationEntries.Add(new InspirationEntry
        {
            Category = InspirationCategory.Location,
            Inspiration = "The towering Castle Ravenstone, a fortress built on a cliff overlooking the sea",
            InspirationSummary = "Castle Ravenstone",
            Emojis = "🏰🌊",
            Progress = 33
        });
        
        // This is the last of the eleven entries added before the score is recalculated.
        inspiration.InspirationEntries.Add(new InspirationEntry
        {
            Category = InspirationCategory.Location,
            Inspiration = "The underground city of Glimmerdeep, a hidden civilization of dwarves and miners",
            InspirationSummary = "Glimmerdeep City",
            Emojis = "⛏️💎",
            Progress = 27
        });
        
        // Recalculate total score
        inspiration.RecalculateScore();
        
        // RecalculateScore has already run, after the final Add, so any score it derives takes all
        // eleven entries into account.
        return inspiration;
    }
}

}
