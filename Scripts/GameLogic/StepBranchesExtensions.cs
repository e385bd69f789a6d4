using System.Collections.Generic;
using System.Linq;
using System.Text;

/// <summary>Media of a step's branch choice screen.</summary>
public static class StepBranchesExtensions
{
    extension(StepBranches branches)
    {
        /// <summary>Every cached media path of the choice screen (art, video, title and option voices).</summary>
        public IEnumerable<string> AllAssetPaths =>
            new[] { branches.CachedImagePath, branches.CachedVideoPath, branches.CachedTitleVoicePath }
                .Concat(branches.CachedOptionVoicePaths ?? new List<string>());
    }

    /// <summary>What the choice screen's art should show: the choice and the options offered.</summary>
    public static string GetDescriptionForImageGenerator(this StepBranches branches)
    {
        var sb = new StringBuilder();
        if (!string.IsNullOrWhiteSpace(branches.ChoicePrompt)) sb.AppendLine(branches.ChoicePrompt.Trim());
        foreach (var option in branches.Options ?? new List<BranchOption>())
        {
            var text = !string.IsNullOrWhiteSpace(option.PanelDescription) ? option.PanelDescription : option.Description;
            if (!string.IsNullOrWhiteSpace(text)) sb.AppendLine($"- {option.Name}: {text.Trim()}");
        }
        return sb.ToString().TrimEnd();
    }
}
