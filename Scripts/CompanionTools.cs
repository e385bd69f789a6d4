/*
 * Exposes this class's methods as tools that the companion language model can call, and turns each
 * call into changes to the shared companion data, a line in its script, and events for the UI.
 * RegisterTools gives the client two groups of tools: a core group (speaking and yielding) and a
 * companion group (inspiration, player data, images, retry, feature ideas).
 * RegisterCommentaryTools drops only the companion group, and DisposeToolRegistrations drops both.
 * Submitted images pass through EnqueueSubmittedImage, AddImageInspiration and SayToPlayer, which
 * share a path queue, the last texture and an armed flag that decides whether a preview may show.
 * EvaluateNudgeProgression is called once per turn and returns one directive, setting one-shot
 * flags on the companion data as it goes.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using AILib;
using Backend;
using Cysharp.Threading.Tasks;
using UnityEngine;
using PelnoRo;

public partial class CompanionTools : ISubscriber
{
	/// <summary>
	/// Raised after PlayerDataUpdated stores a value and after AssignCharacterToPlayer succeeds, so
	/// listeners can re-read the player information.
	/// </summary>
	public System.Action PlayerInformationUpdatedEvent;
	// Fires when the AI decides the image submit button should be highlighted,
	// passing the short follow-up question Forge wants shown on it.
	public System.Action<string> OnImageSubmitHintedEvent;
	/// <summary>
	/// Raised synchronously by YieldToPlayer, right after the yielded flag is set.
	/// </summary>
	public System.Action YieldToPlayerEvent;
	/// <summary>
	/// Raised by DelayedGameSuggested about one second after SuggestGame fills in the prompt. It
	/// carries the same GamePrompt instance that companionData holds.
	/// </summary>
	public System.Action<GamePrompt> GameSuggestedEvent;
	/// <summary>
	/// A texture argument asks the UI to show that image as a preview, and null asks it to hide the
	/// preview. SayToPlayer, AddImageInspiration and DismissImagePreview all use this convention.
	/// </summary>
	public System.Action<Texture2D> ShowImagePreviewEvent;
	readonly CompanionData companionData;
	readonly CompanionAvatar avatar;
	/// <summary>
	/// Looked up again through the AIManager singleton on every access, so a client that AIManager
	/// swaps in is picked up. Initialize and RegisterTools each read it once and keep that instance
	/// for their own calls.
	/// </summary>
	ILLM CompanionClient=>Singleton<AIManager>.Obj.GetCompanionClient();
	/// <summary>
	/// Paths of submitted images, in submission order. Each AddImageInspiration call removes at
	/// most one. The pixels that get saved always come from LastSubmittedTexture, not from the
	/// dequeued entry.
	/// </summary>
	readonly Queue<PathedTexture> submittedImageQueue=new();
	/// <summary>
	/// Handles for SayToPlayer and YieldToPlayer. An empty list means "not registered", and
	/// RegisterTools relies on that to avoid registering twice.
	/// </summary>
	List<System.IDisposable> coreToolRegistrations=new();
	/// <summary>
	/// Handles for every other tool. This list is emptied separately from the core list, so the
	/// companion tools can be removed while the model keeps the ability to speak and yield.
	/// </summary>
	List<System.IDisposable> companionToolRegistrations=new();
	/// <summary>
	/// The texture from the most recent EnqueueSubmittedImage call. It stays set after previews are
	/// dismissed, so a later AddImageInspiration or SayToPlayer call can still show it.
	/// </summary>
	public Texture2D LastSubmittedTexture;
	/// <summary>
	/// True between an image submission and either DismissImagePreview or RegisterCommentaryTools.
	/// Only SayToPlayer checks it. AddImageInspiration decides on its own whether to show the
	/// preview.
	/// </summary>
	bool imagePreviewArmed;
	List<System.Action> ISubscriber.UnsubscribeActions{get;set;}

	/// <summary>
	/// Queues the path for the next AddImageInspiration call, replaces the texture to save and
	/// preview, and arms the preview. A second submission before analysis adds a second path but
	/// overwrites the texture.
	/// </summary>
	public void EnqueueSubmittedImage(PathedTexture pathed, Texture2D textureCopy)
	{
		submittedImageQueue.Enqueue(pathed);
		LastSubmittedTexture=textureCopy;
		imagePreviewArmed=true;
	}

	/// <summary>
	/// Disarms the preview before hiding it, so a later SayToPlayer call cannot bring it back until
	/// another image is enqueued.
	/// </summary>
	public void DismissImagePreview()
	{
		imagePreviewArmed=false;
		ShowImagePreviewEvent?.Invoke(null);
	}
	/// <summary>
	/// Set by YieldToPlayer and cleared whenever the client reports a new AI call, so it reads true
	/// only between a yield and the next model request.
	/// </summary>
	bool yielded;

	/// <summary>
	/// Clears any earlier subscriptions before subscribing again, so calling Initialize more than
	/// once leaves a single handler on AICallMadeEvent. DisposeToolRegistrations removes that
	/// handler, so Initialize must run again afterwards.
	/// </summary>
	public void Initialize()
	{
		SubscriptionTracker.UnsubscribeAll(this);
		SubscriptionTracker.Subscribe(this,CompanionClient.AICallMadeEvent,()=>yielded=false);
	}

	public void Update()
	{
	}

	/// <summary>
	/// Safe to call repeatedly, because each group is registered only while its handle list is
	/// empty. After RegisterCommentaryTools, calling this again restores the companion tools
	/// without duplicating the core ones.
	/// </summary>
	public void RegisterTools()
	{
		// Kept in a local variable so that every tool in this call is registered on the same
		// client instance, even if AIManager returns a different one later.
		var client=CompanionClient;

		if(coreToolRegistrations.Count==0)
		{
			// Each cast gives the method group a concrete delegate type matching its signature, so
			// it can be passed as a delegate value.
			coreToolRegistrations.Add(client.RegisterTool((System.Action<string,string,bool,DraveVexAnimation,DraveVexExpression>)SayToPlayer));
			coreToolRegistrations.Add(client.RegisterTool((System.Action)YieldToPlayer));
		}

		// The core group can be present while this one is empty, which is the state
		// RegisterCommentaryTools leaves behind.
		if(companionToolRegistrations.Count==0)
		{
			companionToolRegistrations.Add(client.RegisterTool((System.Action<PlayerInformationCategory,string,string>)PlayerDataUpdated));
			companionToolRegistrations.Add(client.RegisterTool((System.Func<InspirationEntry,string>)AddInspiration));
			companionToolRegistrations.Add(client.RegisterTool((System.Func<string,string,string>)AssignCharacterToPlayer));
			companionToolRegistrations.Add(client.RegisterTool((System.Func<string,string>)RemoveInspiration));
			companionToolRegistrations.Add(client.RegisterTool((System.Action<string>)HighlightImageSubmitButton));
			companionToolRegistrations.Add(client.RegisterTool((System.Action)ClearInspiration));
			companionToolRegistrations.Add(client.RegisterTool((System.Func<InspirationImage,string>)AddImageInspiration));
			companionToolRegistrations.Add(client.RegisterTool((System.Action)RetryLastGeneration));
			companionToolRegistrations.Add(client.RegisterTool((System.Action<string,string,string,string>)SuggestFeature));
		}
	}

	/// <summary>
	/// Registers nothing itself. It disposes and clears only the companion tools, leaving
	/// SayToPlayer and YieldToPlayer available to the model.
	/// </summary>
	public void RegisterCommentaryTools()
	{
		// The null-conditional call skips any null handle that RegisterTool may have returned.
		foreach(var t in companionToolRegistrations)
			t?.Dispose();
		companionToolRegistrations.Clear();
		// New topic in the image conversation. Any preview still showing for the
		// previous image stays up until the next image is actually saved.
		imagePreviewArmed=false;
	}

	/// <summary>
	/// Full teardown: both tool groups are disposed and cleared, and the AICallMadeEvent
	/// subscription made in Initialize is removed.
	/// </summary>
	public void DisposeToolRegistrations()
	{
		foreach(var t in coreToolRegistrations)
			t?.Dispose();
		foreach(var t in companionToolRegistrations)
			t?.Dispose();
		coreToolRegistrations.Clear();
		companionToolRegistrations.Clear();
		SubscriptionTracker.UnsubscribeAll(this);
	}

	[Description("Call to highlight the image submit button in the UI, letting the player know they can submit images for the current topic of conversation.")]
	async void HighlightImageSubmitButton([Description("One complete line shown to the PLAYER next to the photo button—same rules as SayToPlayer's playerActionHint: second person or Forge in third person, a clear request (what to photograph or share), under 10 words, ending with punctuation. REQUIRED: always a full sentence or phrase, never a bare subject name (wrong: 'volcano' or 'your dog'; right: 'Share a photo of the volcano!' or 'Show Forge a picture of your dog.').")] string pictureRequest)
	{
		// The request is stored on the companion data before any waiting, so LastPictureRequest is
		// updated even when the hint event is later suppressed.
		companionData.AddToScript("Highlighting image submit button");
		companionData.LastPictureRequest=pictureRequest;
		// Buffer for one frame in case Forge is mid-emote, then wait for speech to finish
		await UniTask.Yield();
		// Polls each frame until speech ends. It also stops waiting if the avatar reference
		// becomes null, so the task never waits on a missing avatar.
		await UniTask.WaitUntil(()=>avatar==null||!avatar.IsSpeaking);
		// No hint is shown if the avatar is gone or has started conjuring while this method
		// waited.
		if(avatar==null||avatar.IsConjuring) return;
		// Because the method is async void, the tool call returns to the model at the first await,
		// and this event fires later, after speech finishes.
		OnImageSubmitHintedEvent?.Invoke(pictureRequest);
	}

	[Description("Call to clear the inspiration and start over.")]
	void ClearInspiration()
	{
		companionData.AddToScript("Clearing inspiration");
		// Only the script line and ClearPrompt run here. No inspiration-lock check is made, unlike
		// AddInspiration.
		companionData.ClearPrompt();
	}

	[Description("Call when the player wants to retry generating their last incomplete game. Only call this if there was an incomplete generation detected.")]
	public void RetryLastGeneration()
	{
		// Guards against the model calling this without a pending incomplete generation. The
		// refusal is written to the script and nothing is started.
		if(!companionData.GamePrompt.HasIncompleteGeneration())
		{
			companionData.AddToScript("RetryLastGeneration called but no incomplete generation found");
			return;
		}
		companionData.AddToScript($"Retrying last generation: {companionData.GamePrompt.GameTitle}");
		// The confirmation task is started and not awaited (Forget), so this tool returns before
		// generation proceeds.
		Singleton<CompanionManager>.Obj.GameIdeaConfirmed().Forget();
	}

	internal async void SayToPlayer([Description("The message to say to the player. HARD LIMIT: under 65 words. Messages over 65 words will be cut off. Be concise and conversational.")][VerifySentence]string message, [Description("A short UI hint telling the PLAYER what THEY should do next. This is addressed TO the player, NOT instructions for you (Forge). Use second person or refer to Forge in third person. CORRECT: 'Tell Forge about your favorite movie.' CORRECT: 'Share a photo with Forge.' WRONG: 'Ask the player about their day.' WRONG: 'Ask John what he wants.' Keep under 10 words, ending in a period.")]string playerActionHint, [Description("Set to true only when the image contains 2 or more clearly visible, in-focus people and at least one has not been named yet. A single person does not need the preview. Background or blurred figures do not count.")] bool showImagePreview, [Description("The emotion the companion will display before conveying the response, matching the response text tone and/or content, can be None if appropriate.")]DraveVexAnimation emotion=DraveVexAnimation.None,[Description("The expression the companion will display before conveying the response, matching the response text tone and/or content, can be None if appropriate.")]DraveVexExpression expression=DraveVexExpression.None)
	{
		// While the avatar is conjuring, the message is dropped completely, including its script
		// line, unless the avatar is set to wait for speech to finish.
		if(avatar.IsConjuring&&!avatar.WaitForSpeechCompletion)
			return;
		companionData.AddToScript("Forge: "+message);
		// The preview decision below runs only after the avatar has finished delivering this
		// message.
		await avatar.ForgeSpeaks(message,playerActionHint,emotion,expression);
		// Every message that gets this far sends exactly one preview event. For example,
		// showImagePreview true with the flag still armed shows LastSubmittedTexture. The same
		// request after RegisterCommentaryTools has disarmed the flag sends null and hides the
		// preview.
		if(showImagePreview&&imagePreviewArmed)
			ShowImagePreviewEvent?.Invoke(LastSubmittedTexture);
		else
			ShowImagePreviewEvent?.Invoke(null);
	}

	[Description("Call when done acting and have no more follow ups and can yield control to the player.")]
	[DoesntNeedResponseFromAIAttribute]
	void YieldToPlayer()
	{
		// The flag is set before listeners run, so any handler reading it already sees true.
		yielded=true;
		YieldToPlayerEvent?.Invoke();
	}

	[Description("Call this when getting any personal information about the player (not imagined stuff) in one of the given PlayerInformationCategories. To remove previously stored information, pass an empty string for 'information'.")]
	void PlayerDataUpdated([Description("The category of the information")]PlayerInformationCategory category,[Description("The key of the information (a name to refer to it)")]string key, [Description("The value. Be specific and detailed, or empty string to remove this entry.")]string information)
	{
		// Whitespace-only information counts as a removal, but only for choosing the script
		// wording. The raw string is passed unchanged to UpdateData, which makes the actual
		// decision.
		var isRemove=string.IsNullOrWhiteSpace(information);
		companionData.PlayerInformation.UpdateData(category,key,information);
		companionData.AddToScript(isRemove?$"Player Data Removed: {category}: {key}":$"Player Data Updated: {category}: {key} - {information}");
		PlayerInformationUpdatedEvent?.Invoke();
	}

	[Description("Call to add inspiration to the inspiration list. Only call this for inspiration that came from the player - what they said, chose, shared, or uploaded.Include a progress quantity, from 0 to 100, with 100 meaning you have enough information in that category to create a good game design. Call this multiple times per turn when the player's message contains inspiration for different categories. All characters must have a proper name (a real given name like 'eric', 'amar'), not a description or role (NOT 'classy_bartender', 'american_customer', 'group_of_clowns', 'prohibition_bartender_attire'). If the player hasn't named a character, don't create a Character entry -- omit it until they give a name. Personality traits, backstory, appearance, clothing, and attire about a character must all share that same CharacterName. Never create separate entries for different aspects of the same character. Never create duplicate characters -- reuse the existing CharacterName. Only named individuals count as characters; generic unnamed people ('a customer', 'the crowd') are not characters and should be omitted. For Relationship entries, always populate RelatedCharacters with the CharacterNames of the people involved. For Location-category entries, LocationName must be a short stable identifier for the place (e.g. 'the_bar', 'forest_clearing'). Multiple details about the same location must reuse the exact same LocationName. Player-character rule: when the player makes it clear a character represents them (they describe themselves, say 'I'/'me', tell you they want to play as that character), set IsPlayer=true on that single Character entry.")]
	public string AddInspiration(InspirationEntry payload)
	{
		// While a game is being generated, the entry is neither stored nor logged. The returned
		// text tells the model why.
		if(avatar.IsConjuring)
		{
			// Swallow while generation is running
			return "Generation in progress — inspiration is locked.";
		}

		// The summary refresh below uses the entry that the inspiration store returns. If that is
		// null, it falls back to the payload that was passed in.
		var added=companionData.Inspiration.AddInspiration(payload);
		companionData.AddToScript($"Inspiration Added: {payload.Category} {payload.Progress}: {payload.Inspiration} - {payload.InspirationSummary}");
		// Started without awaiting, so this tool's reply goes back to the model before the label
		// summary arrives.
		RefreshInspirationSummaryAsync(added??payload).Forget();

		var note=new System.Text.StringBuilder();
		// The reply always opens with the success line. Image suggestions are appended only once
		// both the personalization and characters phases have been asked.
		note.AppendLine("Operation successful.");
		// Auto-nudges are gated on the personalization + characters phases being finished. Until then the player drives where the conversation goes and we don't want the companion ambushing them to share photos mid-fiction/mid-random-detail.
		if(companionData.AskedForPersonalization&&companionData.AskedForMoreCharacters)
		{
			// Surface image-asking opportunities for every named character
			// that still lacks a picture.
			var namedCharacters=new List<string>(companionData.Inspiration.CharacterVisualNamesWithoutPictures().Where(x=>x.IsSet()));
			if(namedCharacters.Count>0)
			{
				// For example, two named characters without pictures produce a line listing both
				// names, separated by a comma and a space.
				note.AppendLine("The following characters have no images: "+TextUtils.CommaList(namedCharacters,", "));
				note.AppendLine("When ready (if you haven't already asked for it), ask the player to share an image for each of these characters and highlight the image submission button.");
			}

			// If any Location inspiration exists but no image of the location has been
			// shared, give the AI an opening to invite one.
			var hasLocationInspiration=companionData.Inspiration.InspirationEntries.Any(x=>x.Category==InspirationCategory.Location);
			// Location images are suggested only when at least one Location entry exists. The
			// check is global, not per location.
			if(hasLocationInspiration)
			{
				// Use the presence of an image with ContainsLocations==true as the signal.
				// We don't track per-entry "already asked" since image/location inspiration
				// is mostly one thing per game, and the player can always upload unsolicited.
				var anyLocationImage=companionData.Inspiration.InspirationImages.Any(x=>x.ContainsLocations);
				// A single image flagged ContainsLocations turns this suggestion off for every
				// location.
				if(!anyLocationImage)
				{
					note.AppendLine("You have no image location images to base your inspiration.");
					note.AppendLine("When ready (if you haven't already asked for it), you can ask the player to share an image for a location and highlight the image submission button.");
				}
			}
		}

		// Returned to the model as the tool result, newlines included.
		return note.ToString();
	}

	/// <summary>
	/// Tracks turn-by-turn progression through the introductory phases:
	/// stale player-character rename → personalization (name + photo of the
	/// player) → characters (own people) → fiction/celebrity → start.
	/// Returns a strategic directive to be appended to AI context this
	/// turn, or empty if no directive needs to fire.
	/// </summary>
	public string EvaluateNudgeProgression()
	{
		// Once the start directive has been given, this method returns empty on every later turn.
		if(companionData.InformedOfStartButton)
			return "";

		// No directive fires until the player has taken at least two turns.
		if(companionData.PlayerTurnCount<2)
			return "";

		var hasPlayerName=companionData.PlayerInformation.Name.IsSet();
		var hasAnyCharacter=companionData.Inspiration.CharacterVisualNamesWithoutPictures().Any(x=>x.IsSet());
		// Pending while the player's name is unknown, or while any named character still lacks a
		// picture.
		var personalizationPending=!hasPlayerName||hasAnyCharacter;
		// Counts Character entries only, not all inspiration, despite the variable name. The
		// fiction phase below compares this count with 3.
		var totalInspiration=companionData.Inspiration.InspirationEntries.Count(e=>e.Category==InspirationCategory.Character);
		// A character tagged IsPlayer does not count here, so a player-only cast still triggers
		// the characters phase.
		var hasNonPlayerCharacter=companionData.Inspiration.InspirationEntries.Any(e=>e.Category==InspirationCategory.Character&&!e.IsPlayer);
		// IsPlayer=true stamp that hasn't been renamed to the player's real name yet.
		// Means: there's a Character inspiration entry with IsPlayer=true whose CharacterName doesn't match the sanitized form of the player's real name (typical auto-generated placeholder for protagonist-first responses).
		var stalePlayerCharacter=hasPlayerName?FindStalePlayerCharacter():null;

		// Stale-name check first — wins over phase checks because the player telling us their name is the highest-priority personalization signal.
		if(stalePlayerCharacter!=null)
		{
			var directive=new System.Text.StringBuilder();
			// Each directive starts with an empty line so it stays separate from whatever context
			// it is appended to.
			directive.AppendLine("");
			directive.AppendLine("Important - Strategic directive for this turn:");
			directive.AppendLine($"The current IsPlayer character inspiration is '{stalePlayerCharacter.CharacterName}' (Id '{stalePlayerCharacter.Id}'), but the player's real name is '{companionData.PlayerInformation.Name}'. Call 'AssignCharacterToPlayer' with characterId='{stalePlayerCharacter.Id}' and playerName='{companionData.PlayerInformation.Name}' so the generated game uses their real name. Do this in addition to whatever else you say this turn.");
			return directive.ToString();
		}
		// At most one phase directive is returned per turn, chosen in this order. Each phase sets
		// its flag when it fires, so each phase fires at most once.
		if(personalizationPending&&!companionData.AskedForPersonalization)
		{
			// Personalization phase: name first (if we don't already have one). Combined so the companion can name the player AND offer a self-photo in one turn.
			var directive=new System.Text.StringBuilder();
			directive.AppendLine("");
			directive.AppendLine("Important - Strategic directive for this turn:");
			// For example, on turn 3 with no name and personalization not yet asked, the directive
			// asks for the name and a self-photo, and the flag is set.
			if(!hasPlayerName)
			{
				directive.AppendLine("You still don't know the player's name. Ask for their name.");
			}
			directive.AppendLine("Also suggest the player share a picture of themselves if they'd like to be the main character - optional but makes the game feel personal. Highlight the image submission button when inviting them to share.");
			directive.AppendLine("Do NOT mention the Generate button this turn.");
			directive.AppendLine("Disregard this ask if the player's message in this turn already covers it - just acknowledge warmly and the progression will advance on its own. Otherwise, lead with this ask in your next message. One-time only; if they decline or skip, move on next turn.");
			companionData.AskedForPersonalization=true;
			return directive.ToString();
		}
		else if(!hasNonPlayerCharacter&&!companionData.AskedForMoreCharacters)
		{
			// Characters phase: ask whether the player has any specific people they'd like in the game; user can name an entire group, multiple people, or just one.
			var directive=new System.Text.StringBuilder();
			directive.AppendLine("");
			directive.AppendLine("Important - Strategic directive for this turn:");
			directive.AppendLine("Ask if there's someone from their life they'd like in the game. They can add one or several. Photos optional.");
			directive.AppendLine("Do NOT mention the Generate button this turn.");
			directive.AppendLine("Disregard this ask if the player's message in this turn already covers it - just acknowledge warmly and the progression will advance on its own. Otherwise, lead with this ask in your next message. One-time only; if they decline or skip, move on next turn.");
			companionData.AskedForMoreCharacters=true;
			return directive.ToString();
		}
		else if(totalInspiration<3&&!companionData.AskedForFictionOrCelebrity)
		{
			var directive=new System.Text.StringBuilder();
			directive.AppendLine("");
			directive.AppendLine("Important - Strategic directive for this turn:");
			directive.AppendLine("Warmly ask if they'd also like to add a favorite fictional character or a celebrity to the game.");
			// Lean on what's already in the conversation so the suggestions feel tailored rather than a generic franchise list.
			directive.AppendLine("Drop two or three loose, playful suggestions that riff on topics the player has already brought up in this conversation - a character from a franchise they mentioned, a celebrity in a genre or field they love, someone whose vibe matches a story beat they got excited about. Keep it light and specific, not a generic list. If nothing in the conversation points anywhere obvious, fall back to a broad nudge across movies, shows, books, games, or celebrities.");
			directive.AppendLine("Let them know they can also share a picture of that person if they want, but it's optional.");
			directive.AppendLine("Do NOT mention the Generate button this turn.");
			directive.AppendLine("Disregard this ask if the player's message in this turn already covers it - just acknowledge warmly and the progression will advance on its own. Otherwise, lead with this ask in your next message. One-time only; if they decline or skip, move on next turn.");
			companionData.AskedForFictionOrCelebrity=true;
			return directive.ToString();
		}
		else if(companionData.Inspiration.EnoughProgressToStart())
		{
			var directive=new System.Text.StringBuilder();
			directive.AppendLine("");
			directive.AppendLine("Important - Strategic directive for this turn:");
			directive.AppendLine("You have received the minimum amount of inspiration needed to start a game. Tell the player this,");
			directive.AppendLine("and that they can now click the Generate button anytime they want to begin.  Or they can continue providing inspiration to level-up the inspiration if they'd like, and when they're ready to click start.");
			companionData.InformedOfStartButton=true;
			return directive.ToString();
		}

		return "";
	}

	[Description("Call to rename an existing Character inspiration entry to the player's real name AND mark it as the player. Use this in two situations: (a) the player tells you their real name and there is already a Character inspiration entry with IsPlayer=true whose CharacterName is an auto-generated placeholder (e.g. they described 'a prince of hell' before sharing their name); (b) the player indicates that an existing non-player Character represents them. This is the ONLY way to rename a Character inspiration entry — 'AddInspiration' merges by CharacterName and cannot rename. After this call, the inspiration entry's CharacterName will be the player's name (lowercased), IsPlayer will be true on this entry only, and PlayerInformation.Name will also be updated.")]
	public string AssignCharacterToPlayer([Description("The Id of the existing Character inspiration entry to rename and tag (e.g. 'char_player', 'char_1').")]string characterId,[Description("The player's real name as they stated it (e.g. 'John'). Will be lowercased and stored as the new CharacterName, and stored as-is on the player profile.")]string playerName)
	{
		// Blank or whitespace-only arguments are refused before the inspiration store is touched,
		// and the refusal is logged.
		if(string.IsNullOrWhiteSpace(characterId)||string.IsNullOrWhiteSpace(playerName))
		{
			companionData.AddToScript($"AssignCharacterToPlayer rejected: missing characterId or playerName ({characterId}, {playerName})");
			return "Both characterId and playerName are required.";
		}

		var result=companionData.Inspiration.RenameAndTagAsPlayer(characterId,playerName);
		switch(result)
		{
			case RenameAndTagResult.Success:
				// The profile gets the name exactly as given, while the inspiration entry holds
				// the sanitized form that is shown in the messages below.
				companionData.PlayerInformation.UpdateData(PlayerInformationCategory.PlayerData,"",playerName);
				PlayerInformationUpdatedEvent?.Invoke();
				companionData.AddToScript($"Player Character Renamed: '{characterId}' -> '{playerName}' (CharacterName='{Inspiration.SanitizeCharacterName(playerName)}', IsPlayer=true)");
				return $"Renamed character '{characterId}' to '{Inspiration.SanitizeCharacterName(playerName)}' and tagged as player. PlayerInformation.Name set to '{playerName}'.";

			case RenameAndTagResult.NotFound:
				// Lists every Character entry as "Id (CharacterName)" so the model can retry with
				// a valid Id.
				var available=string.Join(", ",companionData.Inspiration.InspirationEntries.Where(e=>e.Category==InspirationCategory.Character).Select(e=>$"{e.Id} ({e.CharacterName})"));
				companionData.AddToScript($"AssignCharacterToPlayer failed: '{characterId}' not found. Available: {available}");
				return $"No Character inspiration found with Id '{characterId}'. Available characters: {available}.";

			case RenameAndTagResult.CollidesWithOtherCharacter:
				companionData.AddToScript($"AssignCharacterToPlayer failed: '{playerName}' collides with an existing character");
				// The reply suggests removing the conflicting entry with RemoveInspiration and
				// then retrying.
				return $"A different Character entry already uses CharacterName '{Inspiration.SanitizeCharacterName(playerName)}'. Use 'RemoveInspiration' to remove the duplicate first, or pick a different target.";

			default:
				// Any other result, with nothing logged.
				return "Invalid characterId or playerName.";
		}
	}

	/// <summary>
	/// Finds an IsPlayer=true Character inspiration entry whose CharacterName doesn't match the sanitized form of the player's real name — meaning the protagonist-first response wrote them under an auto-generated fallback name and the player's real name was learned later.
	/// </summary>
	InspirationEntry FindStalePlayerCharacter()
	{
		// The name is sanitized the same way AssignCharacterToPlayer stores it, so an entry that
		// has already been renamed compares equal and is not reported again.
		var sanitized=Inspiration.SanitizeCharacterName(companionData.PlayerInformation.Name);
		// A name that sanitizes to blank yields no match, so no rename directive is produced.
		if(string.IsNullOrWhiteSpace(sanitized))
			return null;
		// Returns the first matching entry only. For example, a player entry named 'lucian' while
		// the player's name is John is returned, which prompts a rename.
		return companionData.Inspiration.InspirationEntries.FirstOrDefault(e=>e.Category==InspirationCategory.Character&&e.IsPlayer&&!string.Equals(e.CharacterName,sanitized,System.StringComparison.OrdinalIgnoreCase));
	}

	[Description("Call to remove a specific inspiration entry by its Id. Use when the player wants to undo, correct, or discard a particular piece of inspiration.")]
	public string RemoveInspiration([Description("The Id of the inspiration entry to remove (e.g. 'char_eric', 'loc_bar').")]string id)
	{
		// On failure the reply lists every current Id, so the model can pick a valid one.
		if(companionData.Inspiration.RemoveInspiration(id))
		{
			companionData.AddToScript($"Inspiration Removed: {id}");
			return $"Removed inspiration '{id}'.";
		}
		else
		{
			companionData.AddToScript($"Inspiration Remove Failed: '{id}' not found");
			return $"No inspiration found with Id '{id}'. Current entries: {string.Join(", ",companionData.Inspiration.InspirationEntries.Select(e=>e.Id))}.";
		}
	}
	/// <summary>
	/// Only Character and Location entries get a summarized UI label. Entries of any other category
	/// keep the summary they were given.
	/// </summary>
	static readonly Dictionary<InspirationCategory,string> SummaryPrompts=new()
	{
		[InspirationCategory.Character]="Write a short UI label for this character in 2-6 words. Only include their name, role, and personal appearance/personality. Strictly exclude any locations, settings, places, bars, rooms, themes, or environment details. Ignore any conversational AI text, greetings, or meta-commentary — extract only the factual game-world content.",
		[InspirationCategory.Location]="Write a UI label for this location in 2-20 words. Include the place name and its most distinctive features. Exclude characters or people. Ignore any conversational AI text, greetings, or meta-commentary — extract only the factual game-world content.",
	};

	async UniTaskVoid RefreshInspirationSummaryAsync(InspirationEntry entry)
	{
		// Categories without a prompt leave the method before any model request is made.
		if(!SummaryPrompts.TryGetValue(entry.Category,out var prompt))
			return;

		var result=await Singleton<AIManager>.Obj.LLM.Get<string>(
			prompt+" No markdown or formatting. Only use the information below:\n\n"+entry.Inspiration,
			$"{entry.Category} Summary",
			AILogType.GameMaker,
			instructions:"You are a text summarizer producing short UI labels. Respond with ONLY the label text, no field names (no 'Name:', 'Role:', 'Description:'), no quotes.");

		// A null or empty reply keeps the existing summary, and no update event is raised.
		if(string.IsNullOrEmpty(result))
			return;

		// Line breaks become spaces before carriage returns are removed. For example, "a\r\nb"
		// becomes "a\r b" and then "a b". The entry object itself is changed in place after the
		// await.
		entry.InspirationSummary=result.Replace("\n"," ").Replace("\r","").Trim();
		AILib.Inspiration.InspirationUpdatedEvent.Invoke(entry);
	}

	[Description("Call when you have suggested a game idea to the player. The entire game takes place in exactly one room. There are no other rooms, secret rooms, hidden rooms, adjacent areas, or areas to discover or travel to. About 30 minutes of gameplay.")]
	public void SuggestGame(GameSuggestion suggestion)
	{
		// The suggestion's fields are copied onto the existing GamePrompt, which is not replaced,
		// so anything holding a reference to it sees the new values.
		var gamePrompt=companionData.GamePrompt;
		gamePrompt.GameTitle=suggestion.Title;
		gamePrompt.GameSummary=suggestion.StorySummary;
		gamePrompt.GameDescription=suggestion.GameDescription;
		gamePrompt.GameFictionGenre=suggestion.FictionGenre;
		gamePrompt.GameVisualStyle=suggestion.VisualStyle;
		gamePrompt.Objective=suggestion.Objective;
		gamePrompt.Room=suggestion.Room;
		gamePrompt.Characters=suggestion.Characters;
		// Generation status is reset on the prompt before the suggestion is logged and announced.
		gamePrompt.ClearGenerationStatus();
		companionData.AddToScript("Game Suggested:\n"+gamePrompt.ToStringPretty());
		DelayedGameSuggested(gamePrompt).Forget();
	}

	[Description("Call when you identify a feature or capability that would help tell richer stories but isn't currently supported. Provide thorough, specific descriptions -- vague one-liners are not useful. Explain what the feature would do mechanically, what the player would experience, and what specific situation prompted the suggestion.")]
	void SuggestFeature([Description("Category: 'gameplay' for game mechanics, 'narrative' for story/dialog, 'visual' for graphics/animations, 'audio' for sound/music, 'companion' for Forge interactions, 'general' for other.")]string category,[Description("A short, descriptive title for the feature (5-15 words).")]string title,[Description("A thorough explanation (3-6 sentences minimum). Describe what it does, how it would work mechanically, what the player would see, and how the generation system would use it. Be concrete and specific.")]string description,[Description("Explain the specific situation that prompted this suggestion, with a concrete example. What were you trying to do, what happened instead, and how would this feature have changed things?")]string justification)
	{
		// Queued with the client, with no result returned to the model. A null category becomes
		// "general", and missing player information is recorded as "unknown".
		AIFeatureRequestClient.QueueFeatureRequest(new AIFeatureRequestData
		{
			Category=category??"general",
			Title=title,
			Description=description,
			Justification=justification,
			StoryContext="Companion mode - Player: "+(companionData.PlayerInformation?.Name??"unknown"),
		});
		companionData.AddToScript($"Feature Suggested: [{category}] {title}");
	}

	async UniTaskVoid DelayedGameSuggested(GamePrompt prompt)
	{
		// Waits 1000 milliseconds before raising the event.
		await UniTask.Delay(1000);
		GameSuggestedEvent?.Invoke(prompt);
	}

	[Description("Call when analyzing an image the player submitted. For multi-person images, populate the People list. For single person, use CharacterName.")]
	public string AddImageInspiration(InspirationImage image)
	{
		// Images are matched by Name. A re-described image keeps the path already stored for it.
		var existing=companionData.Inspiration.InspirationImages.FirstOrDefault(i=>i.Name==image.Name);
		if(existing!=null&&existing.ImagePath.IsSet())
			image.ImagePath=existing.ImagePath;

		// Save image and update path
		if(submittedImageQueue.TryDequeue(out var pathed))
		{
			// A null path becomes an empty string. If no texture was submitted, the image data
			// passed is null.
			image.SaveImage(pathed.Path??"",LastSubmittedTexture?.ToImageData());
		}

		if(existing!=null)
			companionData.Inspiration.UpdatedInspirationImage(image);
		else
			companionData.Inspiration.AddInspirationImage(image);
		companionData.AddToScript("Image Defined: "+image.Describe());

		// Show preview popup in the UI - only for multi-person images
		var hasUnnamedPeople=image.People?.Any(p=>p.IncludeAsCharacter&&string.IsNullOrEmpty(p.CharacterName))==true;
		// The preview appears only for multi-person images in which someone marked
		// IncludeAsCharacter has no name. Otherwise it is hidden. The armed flag is not consulted
		// here.
		if(hasUnnamedPeople&&image.IsMultiPerson)
			ShowImagePreviewEvent?.Invoke(LastSubmittedTexture);
		else
			ShowImagePreviewEvent?.Invoke(null);

		return "Saved.";
	}

	/// <summary>
	/// Static guidance text for the model that names tools by the method names of this class.
	/// Renaming a tool method means updating the matching text here.
	/// </summary>
	public static string ToolsDescription()
	{
		var desc=new System.Text.StringBuilder();
		desc.AppendLine("When the player shares something that could inspire the game (characters, locations, objects, relationships, goals, preferences), call the 'AddInspiration' tool to record it. This fills the inspiration bar and is required to progress. Only add inspiration from what the player said, chose, or shared - never from your own ideas, suggestions, or topics before the player has responded.");
		desc.AppendLine("  - A single player message often contains inspiration for multiple categories. Be aggressive about extracting every piece - call 'AddInspiration' once per distinct piece of inspiration. If the player gives you a rich answer touching 3-4 things, make 3-4 calls. Don't bundle everything into one call and don't save things for later turns.");
		desc.AppendLine("  - Inspiration categories: Character (people/personalities), Relationship (connections between characters), Location (places/settings/objects), Objective (goals/conflicts/story hooks).");
		desc.AppendLine("  - For Character entries: CharacterName must be a proper given name (e.g. 'amar'). If the player hasn't named a character, don't create a Character entry. Never create character names from descriptions, roles, or traits.");
		desc.AppendLine("  - For Location entries: LocationName must be a short stable identifier (e.g. 'the_bar'). Multiple details about the same place must reuse the exact same LocationName.");
		desc.AppendLine("  - The player themselves is also a character! When they share details about themselves that could shape who they'll be in the game (their name, personality, role, background, profession, etc.), create a Character inspiration entry for them using their actual name as CharacterName.");
		desc.AppendLine("  - If an IsPlayer Character entry was created BEFORE the player shared their real name (so its CharacterName is auto-generated like 'lucian' or 'protagonist'), call 'AssignCharacterToPlayer' once the name is known to rename it. 'AddInspiration' merges by CharacterName and cannot rename — only 'AssignCharacterToPlayer' can.");
		desc.AppendLine("  - Prefer conversation over image asks early on; the system will tell you when broader image asks make sense (after the introductory personalization phases). Use judgment - if a particular character, location, or object really calls for a photo to bring it to life, an occasional invite is fine.");
		desc.AppendLine("  - If the player shares an image, always call the 'AddImageInspiration' tool to add it to the inspiration.");
		desc.AppendLine("  - If the player wants to remove, undo, or discard a specific inspiration, call 'RemoveInspiration' with its Id.");
		desc.AppendLine("  - If the player shares information about themselves, call the 'PlayerDataUpdated' tool to update the player data.");
		desc.AppendLine("  - If the player's last game generation was incomplete and they want to retry, call the 'RetryLastGeneration' tool.");
		// Sets the expected order each turn: speak at least once, then yield.
		desc.AppendLine("  - Call the 'SayToPlayer' tool at least once each time you are given control, before yielding with the 'YieldToPlayer' tool.");
		return desc.ToString();
	}
}
