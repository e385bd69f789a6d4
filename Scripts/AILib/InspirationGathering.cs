/*
 * Defines the records for gathered player inspiration: text entries by category, images with the
 * people in them, and voice samples per character. Their fields carry Description text that states
 * how each field is to be filled. InspirationEntry.Validate enforces the naming rules for
 * Character and Location entries. InspirationScore turns the collected entries, images and voices
 * into a score and a level index. Between Recalculate calls it remembers what it saw, so that it
 * can report which bonuses were newly reached.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using PelnoRo;
using PelnoRo.Models;

namespace AILib
{
    /// <summary>
    /// Holds one piece of gathered content. Other code uses the CharacterName or LocationName to
    /// group several entries about the same character or place.
    /// </summary>
    public class InspirationEntry : IValidated
    {
        [Description("A unique short identifier for this entry (e.g. 'char_eric', 'loc_bar', 'obj_sword'). Use a consistent prefix per category (char_, rel_, loc_, obj_) followed by a brief keyword. Reuse the same Id when updating an existing entry.")]
        public string Id;
        [Description("The category of the inspiration")]
        public InspirationCategory Category;
        [Description("Only factual game-world content — never include conversational text, greetings, AI identity statements, or meta-commentary. Be specific and detailed. When the player references a real-world person or personality, record their FULL canonical name directly -- this includes partial hints (first name + profession, recognizable role, distinctive trait, etc.). Examples: 'magnus the chess master' must be recorded as 'Magnus Carlsen is a chess master.'; 'that wizard kid' as 'Harry Potter'; 'the king of pop' as 'Michael Jackson'. The full name is critical for downstream image generation to capture the likeness. Don't put 'A <name>-like person', refer to the actual person.")]
        public string Inspiration;
        [Description("The summary of the inspiration, just a few words.")]
        public string InspirationSummary;
        [Description("One or more emojis that best represent this inspiration without ZWJ sequences or modifiers. Multiple emojis can be included and will appear sequentially.")]
        public string Emojis;
        [Description("The progress of the inspiration, 0-100, how much of the total inspiration of this category has been gathered")]
        public float Progress;
        [Description("The character's proper given name (e.g. 'amar', 'eric') - must be a real name, never a group, trait, description, or role (e.g. NOT 'group_of_clowns', 'amars_personality', 'business_partner', 'american_customer', 'classy_bartender', 'andres_as_a_bartender'). Multiple inspirations about the same character (their personality, backstory, appearance, etc.) must reuse the exact same CharacterName. Required for Character entries -- if the player hasn't named the character, don't provide character inspiration yet, remember it and do it once you know their name.")]
        [AllowEmpty]
        [TreatAsID]
        public string CharacterName;
        [Description("For Location entries: a short stable identifier for the place (e.g. 'the_bar', 'forest_clearing'). Multiple details about the same location must reuse the exact same LocationName. Required for Location entries.")]
        [AllowEmpty]
        [TreatAsID]
        public string LocationName;
        [Description("For Relationship entries: the CharacterNames of the characters involved (e.g. ['eric', 'amar']). Leave empty for non-Relationship categories.")]
        [AllowEmpty]
        public List<string> RelatedCharacters;

        [Description("For Character entries only: true when the player has made clear this character represents THEM (they describe themselves, say 'I'/'me', share personal traits, or tell you they want to play as this character). Exactly one Character entry per game should have IsPlayer=true. Default false; don't set it speculatively.")]
        [AllowEmpty]
        public bool IsPlayer;

        /// <summary>
        /// Returns null when the entry is valid, or the message for the first rule it breaks. Only
        /// Character and Location entries can fail, and a whitespace-only name counts as missing.
        /// RelatedCharacters and IsPlayer are not checked here.
        /// </summary>
        public string Validate()
        {
            if (Category == InspirationCategory.Character && string.IsNullOrWhiteSpace(CharacterName))
            {
                return "Character entries must have a proper CharacterName (a real given name like 'eric'). If the player hasn't named this character yet, omit this entry.";
            }

            if (Category == InspirationCategory.Location && string.IsNullOrWhiteSpace(LocationName))
            {
                return "Location entries must have a LocationName (e.g. 'the_bar'). Use a short stable identifier for the place.";
            }

            return null; // Valid
        }
    }

    /// <summary>
    /// IncludeAsCharacter starts as true, so a person counts as a character unless it is explicitly
    /// turned off.
    /// </summary>
    public class PersonInImage
    {
        [Description("Unique identifier for this person (e.g., 'person_1')")]
        public string PersonId;
        
        [Description("Character name assigned to this person")]
        [TreatAsID]
        public string CharacterName;
        
        [Description("Brief description of appearance and position (e.g., 'woman with red hair on the left')")]
        [AllowEmpty]
        public string Description;
        
        [Description("Whether to include as a character")]
        public bool IncludeAsCharacter = true;
    }

    /// <summary>
    /// An image the player supplied, with the people it shows and whether it shows a location.
    /// ImagePath is a cache-relative path that SaveImage fills in, and a set ImagePath marks the
    /// image as already stored.
    /// </summary>
    public class InspirationImage
    {
        [Description("Unique name for this image")]
        public string Name;
        
        [Description("Display name shown to player")]
        public string VisualName;
        
        [Description("List of people in the image")]
        [AllowEmpty]
        public List<PersonInImage> People;
        
        [Description("Whether image contains locations")]
        public bool ContainsLocations;
        
        // Internal
        [ExcludeFromSerialization(SerializationType.JsonOnly)]
        public string ImagePath;
        /// <summary>
        /// Holds the decoded pixels that the Image property fills in on first use.
        /// </summary>
        [ExcludeFromSerialization] private ImageData image; // Loaded from ImagePath
        [ExcludeFromSerialization(SerializationType.JsonOnly)]
        private object sprite;
        /// <summary>
        /// Loads from ImagePath on first access and keeps the result. If the load yields null, the
        /// next access tries again.
        /// </summary>
        public ImageData Image => image ??= CoreServices.ImageProcessor.LoadFromPath(FileUtils.GetLocalPathFromAssetPath(ImagePath));

        // Saves the image file to the generation cache.
// sourcePath is an absolute local path; loadedTexture provides the decoded pixels for normalization.
public void SaveImage(string sourcePath, ImageData loadedTexture = null)
{
    // Returns early once a path exists, so a later call with a different source never replaces the
    // stored file.
    if (TextUtils.IsSet(ImagePath)) return; // already saved

    // Always normalize through the shared capped path: downscale and encode as JPG.
    byte[] encoded = CoreServices.ImageProcessor.EncodeToJPGCapped(loadedTexture);
    string ext;
    string source;
    // A non-null encoding means the JPG path worked. Otherwise the raw bytes of sourcePath are
    // stored instead, keeping that file's own extension.
    if (encoded != null) { ext = ".jpg"; source = "encoded from texture as JPG"; }
    else
    {
        // Fallback: raw file read (source texture unreadable)
        if (string.IsNullOrEmpty(sourcePath) || !System.IO.File.Exists(sourcePath))
        {
            // Nothing is saved and ImagePath stays unset here, so a later call can still succeed.
            CoreServices.Logger.LogError($"[SaveImage] '{Name}': source path missing or doesn't exist: '{sourcePath}', texture was {(loadedTexture == null ? "null" : "not readable")}");
            return;
        }
        CoreServices.Logger.LogWarning($"[SaveImage] '{Name}': falling back to raw file read from '{sourcePath}' (texture was {(loadedTexture == null ? "null" : "not readable")})");
        encoded = System.IO.File.ReadAllBytes(sourcePath);
        // For example, a source "photo.png" keeps ".png", which gives
        // "InspirationImages/{Name}.png".
        ext = System.IO.Path.GetExtension(sourcePath);
        source = $"raw file read from '{sourcePath}' (texture was {(loadedTexture == null ? "null" : "not readable")})";
    }
    // The file name comes from Name alone, so two images sharing a Name map to the same cache
    // file. For example, Name "beach" encoded as JPG becomes "InspirationImages/beach.jpg".
    string cachePath = $"InspirationImages/{Name}{ext}";
    // The absolute path is built only for the log message below. The save itself uses the relative
    // path.
    string fullTarget = System.IO.Path.GetFullPath(System.IO.Path.Combine(PathLocations.GenerationCacheRoot, cachePath));
    Backend.DreamFile.Save(encoded, new AssetMetadata { assetPath = cachePath }, true);
    // ImagePath is set only after the save call, so it is the flag that stops a repeat save.
    ImagePath = cachePath;
    // The size is reported in whole kilobytes by integer division, so 1500 bytes shows as 1KB.
    CoreServices.Logger.Log($"[SaveImage] '{Name}': {source}, saved {encoded.Length / 1024}KB to '{fullTarget}'");
}

        // No visual asset anymore
        public object SpriteObj => null;
        
        // Check if contains any characters
        public bool ContainsCharacter => People?.Count > 0;
        
        // Check if multiple different people
        public bool IsMultiPerson => People != null && People.Count > 1;
        
        // Get all character names in this image
        public IEnumerable<string> GetAllCharacterNames()
        {
            // Returns null rather than an empty sequence when People is null. Names of included
            // people are passed through as they are, even if null or empty.
            return People?
                .Where(p => p.IncludeAsCharacter)
                .Select(p => p.CharacterName);
        }
        
        // Get image for specific person
        public CharacterImageWithPosition? GetImageForPerson(string name)
        {
            // The name match ignores case, and the first matching person wins.
            var person = People?.FirstOrDefault(p => 
                string.Equals(p.CharacterName, name, System.StringComparison.OrdinalIgnoreCase));
            
            // Reading Image here triggers the lazy load. A failed load or an unknown name both
            // give null.
            if (person == null || Image == null) return null;
            
            return new CharacterImageWithPosition
            {
                Image = Image,
                CharacterName = person.CharacterName,
                Description = person.Description,
                IsMultiPerson = IsMultiPerson
            };
        }
        
        // Generate description for prompts
        public string Describe()
        {
            // With Name "party", two included people "ann" and "bob", and ContainsLocations set,
            // the result is "party Contains 2 people: ann, bob Contains location".
            var sb = new StringBuilder();
            sb.Append(Name ?? "");
            
            if (ContainsCharacter)
            {
                var names = People
                    .Where(p => p.IncludeAsCharacter)
                    .Select(p => p.CharacterName);
                
                // When every person is excluded, the people clause is left out and only the name
                // remains.
                if (names.Any())
                {
                    sb.Append($" Contains {People.Count} people: {string.Join(", ", names)}");
                }
            }
            
            if (ContainsLocations)
            {
                sb.Append(" Contains location");
            }
            
            return sb.ToString();
        }
        
        // Merge with another image (keeping best data)
        public void Merge(InspirationImage image)
        {
            // ContainsLocations is always taken from the incoming image, while the other fields
            // below only change when the incoming value is present.
            ContainsLocations = image.ContainsLocations;
            if (image.People != null && image.People.Any())
            {
                if (People == null) People = new List<PersonInImage>();
                foreach (var person in image.People)
                {
                    // People are matched by PersonId. Unmatched incoming person objects are added
                    // to this list as they are.
                    var existing = People.FirstOrDefault(p => p.PersonId == person.PersonId);
                    if (existing != null)
                    {
                        // Update existing person
                        if (!string.IsNullOrEmpty(person.CharacterName))
                        {
                            existing.CharacterName = person.CharacterName;
                        }
                        // IncludeAsCharacter is always copied, while an empty incoming name or
                        // description leaves the existing one in place.
                        existing.IncludeAsCharacter = person.IncludeAsCharacter;
                        if (!string.IsNullOrEmpty(person.Description))
                        {
                            existing.Description = person.Description;
                        }
                    }
                    else
                    {
                        // Add new person
                        People.Add(person);
                    }
                }
            }
            
            // Always use latest image path if available
            if (!string.IsNullOrEmpty(image.ImagePath))
            {
                ImagePath = image.ImagePath;
            }
            if (!string.IsNullOrEmpty(image.VisualName))
            {
                VisualName = image.VisualName;
            }
        }
    }
    
    public class InspirationVoice
    {
        [Description("The character name this voice belongs to")]
        [TreatAsID]
        public string CharacterName;
        
        [Description("Path to the voice sample audio file")]
        public string VoiceSamplePath;

        [Description("Generated voice ID from TTS provider")]
        [AllowEmpty]
        public string GeneratedVoiceId;

        // Utility
        public bool HasVoiceSample => !string.IsNullOrEmpty(VoiceSamplePath) && System.IO.File.Exists(VoiceSamplePath);
        public bool HasGeneratedVoice => !string.IsNullOrEmpty(GeneratedVoiceId);
    }

    /// <summary>
    /// Holds state across calls. The previous category count and media flags are kept so that
    /// NewBonuses lists only bonuses first reached in the latest Recalculate. Reset forgets that
    /// state.
    /// </summary>
    public class InspirationScore
    {
        // Category multipliers
        public static readonly float[] CategoryMultipliers = { 1f, 1f, 1.2f, 1.5f, 2f };

        // Level thresholds
        public static readonly float[] LevelThresholds = { 0, 40, 90, 150, 225, 320, 440, 590, 780, 1025 };

        // Multiplier constants
        public const float CharacterImageMultiplier = 1.5f;
        public const float CharacterVoiceMultiplier = 2f;
        public const float LocationImageMultiplier = 1.5f;
        /// <summary>
        /// Flat points added per entry whose Inspiration is longer than 100 characters.
        /// </summary>
        public const int DetailBonus = 3;

        public int LevelIndex { get; private set; }
        public float TotalScore { get; private set; }
        public float BaseScore { get; private set; }
        public float DiversityMultiplier { get; private set; }
        public float DetailBonusValue { get; private set; }
        public int CategoriesWithProgress { get; private set; }

        public bool HasCharacterImage { get; private set; }
        public bool HasCharacterVoice { get; private set; }
        public bool HasLocationImage { get; private set; }

        // New bonuses detected during last calculation
        public List<string> NewBonuses { get; private set; } = new List<string>();

        // Tracking previous state for bonus detection
        private int previousCategoriesWithProgress;
        private bool hadCharacterImage;
        private bool hadCharacterVoice;
        private bool hadLocationImage;
        
        public void Recalculate(List<InspirationEntry> entries, List<InspirationImage> images, List<InspirationVoice> voices)
        {
            // Cleared first so that it holds only the bonuses found in this call.
            NewBonuses.Clear();
            
            // Calculate base score
            BaseScore = entries.Sum(e => e.Progress);

            // Calculate categories with progress
            CategoriesWithProgress = EnumUtils.Entries<InspirationCategory>().Count(cat => 
                entries.Any(e => e.Category == cat && e.Progress > 0));

            // Apply diversity multiplier
            DiversityMultiplier = GetCategoryMultiplier(CategoriesWithProgress);
            
            // Check for new diversity bonus
            if (CategoriesWithProgress > previousCategoriesWithProgress)
            {
                // The multiplier becomes a whole percent by truncation. For example, 2 categories
                // give 1.2, which shows as +20%.
                int percentBonus = (int)((DiversityMultiplier - 1f) * 100f);
                // Messages exist only for counts 2, 3 and 4. Any other increase adds no message.
                if (CategoriesWithProgress == 2)
                {
                    NewBonuses.Add($"🎨 2 Categories Bonus +{percentBonus}%");
                }
                else if (CategoriesWithProgress == 3)
                {
                    NewBonuses.Add($"🌈 3 Categories Bonus +{percentBonus}%");
                }
                else if (CategoriesWithProgress == 4)
                {
                    NewBonuses.Add($"✨ All Categories Bonus +{percentBonus}%");
                }
            }
            // Stored only after the comparison. If the count drops and later climbs again, the
            // same bonus message is reported again.
            previousCategoriesWithProgress = CategoriesWithProgress;

            // Calculate multimedia bonuses
            HasCharacterImage = images.Any(img => img.ContainsCharacter);
            // A voice counts only if its sample file exists on disk at the moment of the call.
            HasCharacterVoice = voices.Any(v => v.HasVoiceSample);
            HasLocationImage = images.Any(img => img.ContainsLocations);
            
            // Check for new multimedia bonuses
            if (HasCharacterImage && !hadCharacterImage)
            {
                NewBonuses.Add($"👤 Character Image ×{CharacterImageMultiplier:0.0#}");
            }
            if (HasCharacterVoice && !hadCharacterVoice)
            {
                NewBonuses.Add($"🎤 Character Voice ×{CharacterVoiceMultiplier:0.0#}");
            }
            if (HasLocationImage && !hadLocationImage)
            {
                NewBonuses.Add($"🏰 Location Image ×{LocationImageMultiplier:0.0#}");
            }
            
            // Track for next calculation
            hadCharacterImage = HasCharacterImage;
            hadCharacterVoice = HasCharacterVoice;
            hadLocationImage = HasLocationImage;

            // Calculate detail bonus
            DetailBonusValue = entries.Count(e => e.Inspiration?.Length > 100) * DetailBonus;

            // Calculate total score
            float multimediaMultiplier = 1f;
            // The media multipliers stack by multiplication, so all three together give 1.5 × 2 ×
            // 1.5 = 4.5.
            if (HasCharacterImage) multimediaMultiplier *= CharacterImageMultiplier;
            if (HasCharacterVoice) multimediaMultiplier *= CharacterVoiceMultiplier;
            if (HasLocationImage) multimediaMultiplier *= LocationImageMultiplier;

            // For example, BaseScore 100 with 3 categories (1.5), only a character image (1.5),
            // and two long entries (6) gives 100 × 1.5 × 1.5 + 6 = 231, which is level index 4
            // (225 ≤ 231 < 320).
            TotalScore = (BaseScore * DiversityMultiplier * multimediaMultiplier) + DetailBonusValue;

            // Calculate level index
            LevelIndex = CalculateLevelIndex(TotalScore);
        }

        /// <summary>
        /// Scans downward from the top threshold. A score of 1025 or more gives 9, and a negative
        /// score falls through to 0.
        /// </summary>
        private static int CalculateLevelIndex(float score)
        {
            // Find highest threshold index that is <= score
            for (int i = LevelThresholds.Length - 1; i >= 0; i--)
            {
                if (score >= LevelThresholds[i])
                    return i;
            }
            return 0;
        }

        /// <summary>
        /// Also clears the tracked previous state, so the next Recalculate reports every bonus that
        /// currently holds as new.
        /// </summary>
        public void Reset()
        {
            TotalScore = 0;
            BaseScore = 0;
            DiversityMultiplier = 1f;
            DetailBonusValue = 0;
            CategoriesWithProgress = 0;
            HasCharacterImage = false;
            HasCharacterVoice = false;
            HasLocationImage = false;
            LevelIndex = 0;
            NewBonuses.Clear();
            previousCategoriesWithProgress = 0;
            hadCharacterImage = false;
            hadCharacterVoice = false;
            hadLocationImage = false;
        }

        // Helper method to get multiplier by category count
        public static float GetCategoryMultiplier(int categoriesWithProgress)
        {
            // Clamps the count into the table's range. For example, -1 maps to index 0 and 7 maps
            // to index 4.
            int index = System.Math.Max(0, System.Math.Min(categoriesWithProgress, CategoryMultipliers.Length - 1));
            return CategoryMultipliers[index];
        }
    }
}
