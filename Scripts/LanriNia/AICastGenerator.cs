/*
 * Builds the cast of a one-room game through a model call, then aligns character IDs across the
 * prompt's characters, inspiration entries, tagged photos, voices and the returned cast. The
 * returned lists are trimmed and deduplicated, each name is registered on the game definition, and
 * a batched second model call writes a visual for every element. The steps run in a fixed order:
 * prompt NameIDs are reconciled before the player check, positional remapping runs before the
 * model-based entry matching, and orphan reporting runs on the final trimmed list. CastGenerated
 * is set only if every step completes without throwing.
 */
using AILib;
using PelnoRo;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;

namespace LanriNia
{
	/// <summary>
	/// Holds no state of its own; every step reads or changes the GamePrompt and AIGameDefinition
	/// passed in.
	/// </summary>
	public static class AICastGenerator
	{
		public static async Task GenerateCast(AIGameDefinition gameDef, GamePrompt prompt)
		{
			// The tracker is disposed when the method returns, so the timing covers both awaited
			// model calls.
			using var timer = GenerationTimingTracker.Track("Generate Cast", "Defs");

			// Only images flagged as showing locations and carrying image data are sent; when none
			// qualify, null is passed to the model at the Get call.
			var inspirationImageData = prompt.Inspiration.InspirationImages
				.Where(x => x.ContainsLocations && x.Image != null)
				.Select(x => x.Image)
				.ToArray();


			// Stays empty unless at least one prompt character has a Name, so the CHARACTERS
			// section then gets no extra block.
			string existingCastSummary = "";
			if (prompt.Characters != null && prompt.Characters.Any(c => TextUtils.IsSet(c.Name)))
			{
				var summaries = prompt.Characters
					.Where(c => TextUtils.IsSet(c.Name))
					.Select(c =>
					{
						// Each line pairs the normalized ID with the display name, e.g. a player
						// named "Kai" described as "a pilot" gives "  - <id> (Kai — the player
						// character, a pilot)".
						string id = Validator.NormalizeIdString(c.Name);
						string playerMark = c.IsPlayer ? " — the player character" : "";
						string desc = TextUtils.IsSet(c.ShortDescription) ? ", " + c.ShortDescription : "";
						return "  - " + id + " (" + c.Name + playerMark + desc + ")";
					});
				existingCastSummary = "\nEXISTING CHARACTERS - use these exact IDs in CharactersInScene (do not invent new ones, do not use role placeholders like 'main_character', 'protagonist', or 'player'):\n" + string.Join("\n", summaries) + "\n";
			}

			// The limits stated here are enforced in code further down with some slack above the
			// stated maximums.
			string instruction =
@"Generate a list of the characters and items that will be used in the scene.
The entire game takes place in exactly one room. There are no other rooms, secret rooms, hidden rooms, adjacent areas, or areas to discover or travel to. Keep the cast and objects appropriately sized for one room.

CHARACTERS:
Every character must be a single individual - never generate groups, packs, herds, or collections as a single character. If the story calls for multiple similar characters (e.g. cats), list each one separately with a unique name.
Always use a character's proper given Name as their ID (lowercased with underscores for spaces, e.g. 'kai', 'guard_captain').
" + existingCastSummary + @"
FURNISHINGS:
List of the indoor objects, furnishings, and decorations placed in the scene. Each entry must be a SINGLE individual object - NEVER a set, pair, collection, or group. Bad examples: 'set of chairs', 'pair of lamps', 'dining set', 'gallery of paintings'. Good examples: 'wooden chair', 'brass lamp', 'oil painting'. Objects will be duplicated to form a set later.

NOTES:
Also very important, do not include the room itself, or other structures that have room inside them (like chambers, houses, closets, etc!  This list is ONLY for furnishings. If it's A part of the room structure (like a stage, wall, etc) it shouldn't be in this list.
" +
"Limits: Characters 1-3 (max 4), Items 5-10 (max 15), Furnishings 8-12 (max 15). Less is more - prioritize quality and relevance over quantity.\n" +
@"All names must be simple IDs - all lowercase, underscores instead of spaces. Example: 'wooden_chair', 'plasma_cutter', 'guard_captain'. Never use spaces, capitals, or parentheses in names.
Every name must be unique across all lists. Do not repeat the same name in Items, Characters, or Furnishings.
List of the indoor objects, furnishings, and decorations placed in the scene. Typically 8-12 items is ideal, max 15. Each entry must be a single individual object (or a stack/collection of objects is permitted if it's not seating, no sets of chair!) - never a set, pair, collection, or group. Bad examples: 'set of chairs', 'pair of lamps', 'dining set'. Good examples: 'wooden_chair', 'brass_lamp', 'oil_painting'. Objects will be duplicated to form a set later.
Also, do not include the room itself, or other structures that have room inside them (like chambers, houses, closets, etc). This list is only for objects strictly within the room.
Each name must be a simple ID: all lowercase, underscores instead of spaces.
";

			if (inspirationImageData.Any())
			{
				instruction += "\nUse the included image for inspiration on the types of objects in the room (that you can see in the image).";
			}

			var result = await LLMDefault.Instance.Get<AICast>(instruction, "Generate Cast", AILogType.Utility, inspirationImageData.Any() ? inspirationImageData : null, 1024, null, "Default");

			var cast = result;

			// Models occasionally return role placeholders instead of real IDs (e.g. 'main_character').
			// Remap any existing prompt character's NameID to whatever the model actually used.
			ReconcilePromptNameIdsToCast(prompt, cast.CharactersInScene);


			// Ensure the player character is in the cast list, inserting it first if missing
			var player = prompt.Characters?.FirstOrDefault(c => c.IsPlayer);
			// The player counts as present if the cast holds either its NameID or its normalized
			// Name, so a model that used the Name form does not cause a second entry.
			if (player != null && TextUtils.IsSet(player.NameID))
			{
				string playerNameAsId = TextUtils.IsSet(player.Name) ? Validator.NormalizeIdString(player.Name) : null;
				bool alreadyInCast = cast.CharactersInScene.Any(id => string.Equals(id, player.NameID, StringComparison.OrdinalIgnoreCase) || (TextUtils.IsSet(playerNameAsId) && string.Equals(id, playerNameAsId, StringComparison.OrdinalIgnoreCase)));
				if (!alreadyInCast)
				{
					// Inserting at index 0 keeps the player inside the Take(maxCharCount) trim
					// below.
					cast.CharactersInScene.Insert(0, player.NameID);
				}
			}

			// Runs after ReconcilePromptNameIdsToCast, so only characters still unmatched after
			// name normalization are paired by position here.
			RemapInspirationCharacterNames(prompt, cast.CharactersInScene);

			// Inspiration entries use display names. Reconcile them against cast IDs with a model call
			// (e.g. 'Magnus The Chess Master' matches 'magnus_the_chess_master').
			await ReconcileInspirationEntryNames(prompt, cast.CharactersInScene);

			// Caps work out to 5 characters, 18 items and 18 furnishings. For example, 7 returned
			// characters are cut to the first 5 before deduplication runs.
			int maxCharCount = int.Parse("4") + 1;
			int maxItemCount = int.Parse("15") + 3;
			int maxFurnCount = int.Parse("15") + 3;
			if (cast.CharactersInScene.Count > maxCharCount) cast.CharactersInScene = cast.CharactersInScene.Take(maxCharCount).ToList();
			if (cast.ItemsInScene.Count > maxItemCount) cast.ItemsInScene = cast.ItemsInScene.Take(maxItemCount).ToList();
			if (cast.Furnishings.Count > maxFurnCount) cast.Furnishings = cast.Furnishings.Take(maxFurnCount).ToList();
			// One case-insensitive set goes to all three calls in the order characters, items,
			// furnishings, so whatever the helper records for earlier lists is visible when later
			// lists are processed.
			var seenNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			cast.CharactersInScene = DeduplicationUtils.DeduplicateList(cast.CharactersInScene, seenNames, "Characters");
			cast.ItemsInScene = DeduplicationUtils.DeduplicateList(cast.ItemsInScene, seenNames, "Items");
			cast.Furnishings = DeduplicationUtils.DeduplicateList(cast.Furnishings, seenNames, "Furnishings");
			// Runs after trimming and deduplication so its errors describe the final cast; it only
			// logs and changes nothing.
			ReportOrphanedInspirationCharacters(prompt, cast.CharactersInScene);

			// Every element exists on the game definition before visuals are requested, so an
			// element stays registered even if its visual never arrives.
			foreach (var name in cast.CharactersInScene.Concat(cast.ItemsInScene).Concat(cast.Furnishings))
			{
				gameDef.GetOrAddElement(name);
			}
			// Maps only characters that have a picture to the description of their first
			// positioned picture, falling back to "" when that description is null.
			var charRefDescs = cast.CharactersInScene
				.Where(id => prompt.Inspiration.CharacterHasPicture(id))
				.ToDictionary(
					id => id,
					id =>
					{
						var pics = prompt.Inspiration.GetPicsOfCharacterWithPosition(id);
						return pics.FirstOrDefault().Description ?? "";
					},
					StringComparer.OrdinalIgnoreCase
				);
			// Joins all character inspiration texts per name with spaces, case-insensitively. For
			// example, "kai" entries "pilot" and "grumpy" become "pilot grumpy".
			var charInspirations = prompt.Inspiration.InspirationEntries
				.Where(e => e.Category == InspirationCategory.Character && TextUtils.IsSet(e.CharacterName))
				.GroupBy(e => e.CharacterName, StringComparer.OrdinalIgnoreCase)
				.ToDictionary(g => g.Key, g => string.Join(" ", g.Select(e => e.Inspiration)), StringComparer.OrdinalIgnoreCase);
			// The IsChar flag carries the expected visual type through the batch call to the
			// formatter, validator and store callbacks.
			var allNames = cast.CharactersInScene.Select(id => (Id: id, IsChar: true))
				.Concat(cast.ItemsInScene.Select(id => (Id: id, IsChar: false)))
				.Concat(cast.Furnishings.Select(id => (Id: id, IsChar: false)))
				.ToArray();

			string instruction2 = @"Create visual details for the following game elements.
Keep Description and VisualDescription short - 1-2 sentences. Say each visual detail once.
Each AIVisualCharacter must describe exactly one individual - never describe groups, pairs, or multiple characters in a single visual.
For AIVisualCharacter.VisualDescription, describe appearance only (face, body, hair/fur, clothing, accessories, materials, and colors). Make it customized for the purpose and setting of the character, optionally using the clothing they have in their reference picture only as inspiration.
Do not include position, pose, action, nearby objects, room placement, or background/scene details in character VisualDescription.
Characters marked with [Reference] have a player-provided photo. Base VisualDescription on that reference appearance, using it as a starting point but adapted to the story and setting.
Characters marked with [Inspiration] have player-provided context about who they are. Use this to inform VisualDescription — if the inspiration points to a real-world person (even via partial hints like first name + profession, e.g. 'Magnus the chess master' → Magnus Carlsen, or 'the king of pop' → Michael Jackson), resolve to the canonical full name and include it in the VisualDescription so the image generator can capture the likeness.";
			// Each input becomes one line such as " - kai (AIVisualCharacter) [Reference: ...]".
			// The validator returns an error text on a type mismatch and null on acceptance. The
			// store callback puts the visual on the element.
			var visualResults = await LLMDefault.Instance.GetInBatches<AIVisualBase, (string Id, bool IsChar)>(
				instruction2,
				"Generate Cast Visuals",
				AILogType.Utility,
				allNames,
				(input) =>
				{
					string refDesc = charRefDescs.TryGetValue(input.Id, out var d) ? " [Reference: " + d + "]" : "";
					// Inspiration text is added only for characters without a reference photo, so
					// a character never carries both tags.
					string inspDesc = input.IsChar && !charRefDescs.TryGetValue(input.Id, out var _) && charInspirations.TryGetValue(input.Id, out var insp) ? " [Inspiration: " + insp + "]" : "";
					return " - " + input.Id + " (" + (input.IsChar ? "AIVisualCharacter" : "AIVisualObject") + ")" + refDesc + inspDesc;
				},
				(input, visual) =>
				{
					// `is` binds tighter than `!=`, so this compares IsChar with whether the
					// returned visual is an AIVisualCharacter.
					return Task.FromResult(
						input.IsChar != visual is AIVisualCharacter
							? $"Expected {(input.IsChar ? "AIVisualCharacter" : "AIVisualObject")} for '{input.Id}' but got {visual.GetType().Name}"
							: null
					);
				},
				30,
				(input, visual) =>
				{
					// LLM may return an empty Target string - force it to the requested name.
					visual.Name = input.Id;
					// GetOrAddElement returns the element registered earlier, so the visual is
					// attached to that element.
					gameDef.GetOrAddElement(input.Id).Visual = visual;
				},
				null,
				"Default"
			);

			// Reached only after all visual batches have been awaited.
			gameDef.CastGenerated = true;
		}

		/// <summary>
		/// Marks the cast of the given game as generated without running cast generation.
		/// </summary>
		internal static void SkipCastGeneration(AIGameDefinition game)
		{
			// Lets later steps that check CastGenerated proceed with whatever elements already
			// exist on the game.
			game.CastGenerated = true;
		}

		/// <summary>
		/// Shape of each entry the model returns when matching inspiration names. The Description
		/// attributes label the two fields.
		/// </summary>
		private class InspirationNameMatch
		{
			[Description("The original inspiration character name")]
			public string InspirationName;
			[Description("The matching cast character ID")]
			public string CastId;
		}

		/// <summary>
		/// For each prompt character whose NameID is missing from the cast, adopts its normalized
		/// Name when that form is in the cast. For example, NameID 'main_character' for Name "Kai"
		/// is replaced when the cast holds Kai's normalized ID.
		/// </summary>
		private static void ReconcilePromptNameIdsToCast(GamePrompt prompt, List<string> castNames)
		{
			if (prompt.Characters == null) return;

			var castSet = new HashSet<string>(castNames, StringComparer.OrdinalIgnoreCase);

			foreach (var c in prompt.Characters)
			{
				// Characters without a Name or NameID are left untouched, as are those whose
				// NameID already appears in the cast.
				if (!TextUtils.IsSet(c.Name) || !TextUtils.IsSet(c.NameID)) continue;
				if (castSet.Contains(c.NameID)) continue;

				var normalized = Validator.NormalizeIdString(c.Name);
				if (TextUtils.IsSet(normalized) && castSet.Contains(normalized) && !string.Equals(c.NameID, normalized, StringComparison.OrdinalIgnoreCase))
				{
					FixupLog.Log($"Reconciled prompt character NameID '{c.NameID}' -> '{normalized}' (matched by Name '{c.Name}')");
					c.NameID = normalized;
				}
			}
		}

		/// <summary>
		/// Sends only character inspiration entries whose CharacterName is absent from the cast to
		/// the model. It then applies the returned matches through RenameCharacterReferences.
		/// </summary>
		private static async Task ReconcileInspirationEntryNames(GamePrompt prompt, List<string> castNames)
		{
			if (prompt.Inspiration == null) return;

			// Built once before any rename, so renames made in the loop do not change which cast
			// IDs count as valid.
			var castSet = new HashSet<string>(castNames, StringComparer.OrdinalIgnoreCase);
			var unmatchedEntries = prompt.Inspiration.InspirationEntries
				.Where(e => e.Category == InspirationCategory.Character && TextUtils.IsSet(e.CharacterName) && !castSet.Contains(e.CharacterName))
				.ToList();

			// Skips the model call entirely when every character entry already matches a cast ID.
			if (!unmatchedEntries.Any()) return;

			var instructions = "Match inspiration character names to cast character IDs. " +
				"These are the same characters but the names may have been shortened, modified, or translated.\n" +
				"Inspiration names: " + string.Join(", ", unmatchedEntries.Select(e => e.CharacterName)) + "\n" +
				"Cast IDs: " + string.Join(", ", castNames) + "\n" +
				"Return one entry per match. A single inspiration name can match multiple cast IDs and vice versa. Only include confident matches — omit entries with no clear correspondence.";

			var matches = await LLMDefault.Instance.Get<List<InspirationNameMatch>>(
				instructions, "Match Inspiration Names", AILogType.Utility);

			// A null model result leaves all inspiration names unchanged.
			if (matches == null) return;

			foreach (var match in matches)
			{
				if (!TextUtils.IsSet(match.InspirationName) || !TextUtils.IsSet(match.CastId)) continue;
				// Drops matches naming a cast ID that does not exist, or an inspiration name that
				// was not in the unmatched list sent to the model.
				if (!castSet.Contains(match.CastId)) continue;
				if (!unmatchedEntries.Any(e => string.Equals(e.CharacterName, match.InspirationName, StringComparison.OrdinalIgnoreCase))) continue;

				FixupLog.Log($"Reconciled inspiration character '{match.InspirationName}' -> '{match.CastId}'");
				prompt.Inspiration.RenameCharacterReferences(match.InspirationName, match.CastId);
			}
		}

		/// <summary>
		/// Logs an error for each character entry, relationship member, tagged photo person and
		/// voice whose name is not in the final cast. These are the inputs that visual or voice
		/// steps will not pick up.
		/// </summary>
		private static void ReportOrphanedInspirationCharacters(GamePrompt prompt, List<string> castNames)
		{
			if (prompt.Inspiration == null) return;

			var castSet = new HashSet<string>(castNames, StringComparer.OrdinalIgnoreCase);
			var castList = string.Join(", ", castNames);

			foreach (var entry in prompt.Inspiration.InspirationEntries)
			{
				if (entry.Category == InspirationCategory.Character &&
					TextUtils.IsSet(entry.CharacterName) &&
					!castSet.Contains(entry.CharacterName))
				{
					FixupLog.LogError($"Inspiration character '{entry.CharacterName}' (entry '{entry.Id}') is not in the cast [{castList}] - inspiration text will be ignored during visual generation.");
				}

				// Relationship entries are checked per related name, so one entry can log several
				// errors.
				if (entry.Category == InspirationCategory.Relationship &&
					entry.RelatedCharacters != null)
				{
					foreach (var name in entry.RelatedCharacters)
					{
						if (TextUtils.IsSet(name) && !castSet.Contains(name))
						{
							FixupLog.LogError($"Relationship '{entry.Id}' references character '{name}' that is not in the cast [{castList}].");
						}
					}
				}
			}

			foreach (var image in prompt.Inspiration.InspirationImages)
			{
				if (image.People == null) continue;

				foreach (var person in image.People)
				{
					// People not flagged IncludeAsCharacter are ignored even when their name is
					// missing from the cast.
					if (person.IncludeAsCharacter && TextUtils.IsSet(person.CharacterName) &&
						!castSet.Contains(person.CharacterName))
					{
						FixupLog.LogError($"Inspiration image '{image.Name}' tags person '{person.CharacterName}' but no such character is in the cast [{castList}] - reference photo will be ignored.");
					}
				}
			}

			foreach (var voice in prompt.Inspiration.InspirationVoices)
			{
				if (TextUtils.IsSet(voice.CharacterName) && !castSet.Contains(voice.CharacterName))
				{
					FixupLog.LogError($"Inspiration voice for '{voice.CharacterName}' has no matching cast character [{castList}] - voice sample will be ignored.");
				}
			}
		}

		/// <summary>
		/// Pairs by position the prompt characters that have a picture but whose NameID is not in
		/// the cast with cast names that match no prompt NameID. For example, missing
		/// 'main_character' and 'sidekick' against free cast names ['kai', 'bo'] map to 'kai' and
		/// 'bo'. Leftovers on either side stay as they are.
		/// </summary>
		private static void RemapInspirationCharacterNames(GamePrompt prompt, List<string> castNames)
		{
			if (prompt.Characters == null || prompt.Inspiration == null) return;

			var promptNameIds = new HashSet<string>(prompt.Characters.Select(c => c.NameID).Where(n => TextUtils.IsSet(n)), StringComparer.OrdinalIgnoreCase);
			var unmatchedPromptChars = prompt.Characters.Where(c => TextUtils.IsSet(c.NameID) && c.HasPicture && !castNames.Contains(c.NameID, StringComparer.OrdinalIgnoreCase)).ToList();
			var unmatchedCastNames = castNames.Where(n => !promptNameIds.Contains(n)).ToList();

			// The loop stops at the shorter list, so an unpaired old ID keeps its tagged photos
			// and voices unchanged.
			for (int i = 0; i < unmatchedPromptChars.Count && i < unmatchedCastNames.Count; i++)
			{
				string oldId = unmatchedPromptChars[i].NameID;
				string newId = unmatchedCastNames[i];

				// Only photo tags and voice names are rewritten here; the prompt character's own
				// NameID and its inspiration entries keep the old ID.
				foreach (var img in prompt.Inspiration.InspirationImages)
				{
					if (img.People == null) continue;
					foreach (var person in img.People)
					{
						if (string.Equals(person.CharacterName, oldId, StringComparison.OrdinalIgnoreCase))
						{
							person.CharacterName = newId;
							FixupLog.Log($"Remapped inspiration image character '{oldId}' -> '{newId}'");
						}
					}
				}

				foreach (var voice in prompt.Inspiration.InspirationVoices)
				{
					if (string.Equals(voice.CharacterName, oldId, StringComparison.OrdinalIgnoreCase))
					{
						voice.CharacterName = newId;
						FixupLog.Log($"Remapped inspiration voice character '{oldId}' -> '{newId}'");
					}
				}
			}
		}
	}
}
