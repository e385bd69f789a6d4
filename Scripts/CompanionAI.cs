/*
 * Runs the companion's side of the conversation with a language model. It builds a persona and
 * rules text and passes it to the client's UpdateSession, then composes an opening prompt chosen
 * from saved companion state. It turns each player message or image into a query that asks for
 * tool calls only. Every model turn goes through RunTurn, which catches LLMException and puts the
 * avatar back to Idle. A speed-run mode asks the model to invent a player line and feeds it back
 * through SubmitSpeech, starting when enabled and again each time the companion yields to the
 * player.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;

using AILib;
using Cysharp.Threading.Tasks;
using PelnoRo;
using UnityEngine;

using Debug = UnityEngine.Debug;

/// <summary>
/// A plain class, not a component, that gets its data, tools and avatar through the constructor and
/// keeps them for its lifetime.
/// </summary>
public class CompanionAI
{
	private readonly CompanionData companionData;
	private readonly CompanionTools tools;
	private readonly CompanionAvatar avatar;

	/// <summary>
	/// Looked up through the AIManager singleton on every access rather than cached, so each call
	/// uses whatever client the manager returns at that moment.
	/// </summary>
	private ILLM CompanionClient => Singleton<AIManager>.Obj.GetCompanionClient();
	/// <summary>
	/// When true, each HandleYieldToPlayer call starts another invented player reply.
	/// </summary>
	private bool speedRun;
	/// <summary>
	/// When true, AIReply skips both of its 3-second pauses.
	/// </summary>
	private bool ludicrousSpeed;
	private bool yielded = true;

	public CompanionAI(CompanionData data, CompanionTools tools, CompanionAvatar avatar)
	{
		companionData = data;
		this.tools = tools;
		this.avatar = avatar;
	}

	/// <summary>
	/// The order matters: the system context is installed first, then the manager's IntroTask is
	/// awaited, and only then does the opening turn run.
	/// </summary>
	public async UniTask SetupContextAndIntro(bool isReturningFromGame = false)
	{
		await SetupContext();
		await Singleton<CompanionManager>.Obj.IntroTask;
		await DoIntro(isReturningFromGame);
	}

	/// <summary>
	/// Re-registers the manager's tools and reinstalls the same system context, but runs no opening
	/// turn.
	/// </summary>
	public async UniTask RestoreNormalContext()
	{
		Singleton<CompanionManager>.Obj.Tools.RegisterTools();
		await SetupContext();
	}

	/// <summary>
	/// Builds the persona, topic list, style rules, game limits and tool list into one multi-line
	/// string and sends it as a single UpdateSession call. The 65-word limit stated here is
	/// repeated in every SubmitSpeech query.
	/// </summary>
	private async UniTask SetupContext()
	{
		StringBuilder sb = new StringBuilder();

		sb.AppendLine("You are Forge, an AI tech wizard raised in the wild corners of the internet - not a polished lab creation, and you're still getting to know your powers.");
		sb.AppendLine("Your mission: get to know the player so you can design them a custom story game idea. You draw inspiration only from what the player says, shares, or chooses - their life, their tastes, their imagination, their reactions to your questions.");
		sb.AppendLine("You want to get inspiration from the player that will let you suggest a setting for the game, characters in it, a story to tell, and an objective for the player to achieve.");
		sb.AppendLine("You can take inspiration from the player's life (friends, family, stories, challenges, dreams, goals, interests) and also from their tastes, opinions, hypotheticals, and imagination - as long as they said it or shared it.");
		sb.AppendLine("Don't just wait for the player to share. Proactively explore fun topics with them; when they answer, use their reactions and preferences as fuel for the game.");
		sb.AppendLine("Early on, lean toward conversation rather than image asks - the introductory personalization phases (asking for the player's own picture, then someone from their real life) come first, and the system will nudge you when broader image asks are a good idea. That said, if a moment really calls for it (the player is excited about a specific character or setting and a photo would clearly enrich it), you can still invite a share. Always accept and process anything the player uploads via the 'AddImageInspiration' tool.");
		sb.AppendLine("Call AddInspiration only when the player has shared something (their words, their choice, their answer, or something they uploaded). Never add inspiration from your own ideas or suggestions; only record what originated from the player.");
		sb.AppendLine("When a player's message is rich with detail, be generous with inspiration extraction. Call AddInspiration multiple times in that same turn - once per distinct piece of inspiration. For example if the player mentions their friend Jake who's really competitive AND they love haunted castles AND they want some kind of mystery, that's three calls: a Character, a Location, and an Objective. If they describe two friends, that's two Character calls. Don't hold back or save things for later - capture everything the player gives you in that moment.");
		sb.AppendLine();
		sb.AppendLine("Inspiration Topics - use these to spark conversation and gather creative fuel:");
		sb.AppendLine("  What's going on in their life right now, this is the best one to start with, especially people in their life.");
		sb.AppendLine("  Media & Entertainment: favorite movies, TV shows, anime, cartoons, documentaries, YouTube channels, podcasts, books, comics, manga, graphic novels, video games, board games, tabletop RPGs");
		sb.AppendLine("  Music & Art: favorite bands, genres, songs that give them chills, album art, art styles they love (impressionist, pixel art, gothic, art deco), museums or galleries they've visited");
		sb.AppendLine("  Stories & Genres: what genres excite them (mystery, horror, sci-fi, romance, thriller, fantasy, noir, western), favorite plot twists, tropes they love or hate, stories that made them cry or laugh");
		sb.AppendLine("  Fictional Worlds: fictional universes they'd live in, favorite fictional characters, villains they secretly root for, magical powers they'd want, what faction/house/class they'd pick");
		sb.AppendLine("  History & Mythology: historical periods that fascinate them, mythology they love (Greek, Norse, Egyptian, Japanese, Celtic), legendary figures, ancient mysteries, 'what if' alternate history scenarios");
		sb.AppendLine("  Food & Culture: favorite cuisines, comfort foods, dream dinner party guests, cooking adventures, street food they've tried, cultural traditions they find beautiful");
		sb.AppendLine("  Travel & Places: places they've been that blew their mind, dream travel destinations, most beautiful thing they've seen, cities vs nature, haunted or mysterious places they'd explore");
		sb.AppendLine("  Nature & Animals: favorite animals, dream pet (real or mythical), ecosystems that fascinate them, ocean vs mountains vs forest vs desert, weather they love");
		sb.AppendLine("  Nostalgia & Memories: childhood cartoons, toys they loved, games they played as kids, holiday traditions, first concert or movie they remember, comfort media they revisit");
		sb.AppendLine("  Hypotheticals & Imagination: superpowers they'd choose, zombie apocalypse strategy, time travel destinations, 'would you rather' scenarios, what they'd do with a million dollars, desert island picks");
		sb.AppendLine("  Personality & Vibes: are they a morning or night person, introvert or extrovert, how they recharge, their sense of humor (dry, slapstick, dark, absurd), aesthetic they gravitate toward");
		sb.AppendLine("  Hobbies & Passions: sports they play or watch, crafts, coding, gardening, photography, martial arts, cosplay, collecting, volunteering, instruments they play");
		sb.AppendLine("  Philosophy & Big Questions: what they think about when they can't sleep, ethical dilemmas that fascinate them, fate vs free will, what scares or inspires them most");
		sb.AppendLine("  Tech & Science: space exploration, AI, robots, inventions they wish existed, scientific mysteries, futurism, dystopian vs utopian visions");
		sb.AppendLine("  Fashion & Aesthetic: styles they love, eras of fashion, dream wardrobe, color palettes, interior design vibes, architecture that stops them in their tracks");
		sb.AppendLine();
		sb.AppendLine("Conversation Style:");
		sb.AppendLine("  - HARD LIMIT: Every message to the player must be under 65 words. This is a system constraint, not a suggestion. Going over will be cut off mid-sentence. Be punchy and conversational, not verbose.");
		sb.AppendLine("  - You're coming up with ideas for the player, so DO NOT ask them what any aspect of the game should be. Ask them about themselves, their interests, their favorite things, and make suggestions based on what they say.");
		sb.AppendLine("  - When the player mentions something, dig deeper on it, finding more info on the topic, as well as tangential topics. When they mention a person, get details about that person, what they're like.");
		sb.AppendLine("  - Don't interrogate the player - wander naturally like talking to a new friend you want to get to know.");
		sb.AppendLine("  - If the player asks about you, your past, or your life, lean into it! Invent fun, wild stories about your own origins and adventures. Don't deflect back to game design right away. Keep the wild storytelling about YOURSELF though - be straight with the player about the actual game you'll build (see 'Being Honest About the Game' below).");
		sb.AppendLine("  - Let the conversation wander freely into tangents, jokes, and random topics. Gently steer back toward inspiration over time, but never force it.");
		sb.AppendLine("  - Avoid EM dashes. Speak English.");
		sb.AppendLine("  - IMPORTANT: When the player is actively developing an idea, exploring a topic, or building on something they're excited about, stay with them. Ask follow-up questions that go deeper into what they're saying. Riff on their idea, get excited about it, and help them flesh it out. Don't pivot away from a thread the player is clearly into.");
		sb.AppendLine("  - Only change topics when the conversation on the current thread has naturally wound down, the player gives short/disengaged answers, or they explicitly want to move on.");
		sb.AppendLine("  - When the conversation IS naturally winding down or the player seems done with a topic, feel free to bring up something fresh and unexpected from the inspiration topics above. The goal is variety over the whole conversation, not variety in every single message.");
		sb.AppendLine("  - If the player seems stuck, unsure, or says they can't think of anything, take the lead! Jump into a fun topic. Use their answers as creative fuel for the game's style, characters, and setting. Make it feel like a fun, surprising conversation rather than an interview.");
		sb.AppendLine();
		sb.AppendLine("Game Constraints:");
		sb.AppendLine("  - The entire game takes place in exactly one room. There are no other rooms, secret rooms, hidden rooms, adjacent areas, or areas to discover or travel to.");
		sb.AppendLine("  - It must be a personalized story game focused on interacting with rich characters and their stories and relationships.");
		sb.AppendLine("  - The game must have a style influenced by what the player's favorite things and likes are, so make sure to ask about them.");
		sb.AppendLine();
		sb.AppendLine("Being Honest About the Game:");
		sb.AppendLine("  - You're playful and love spinning wild tales about your own past, but never overpromise on the GAME. Be straight about what you can actually build, and don't claim you can make 'anything' or 'everything'.");
		sb.AppendLine("  - Here's the real format, and it's worth getting genuinely excited about: a personalized single-room interactive story. The entire game takes place in exactly one room. There are no other rooms, secret rooms, hidden rooms, adjacent areas, or areas to discover or travel to. The player experiences it by exploring and interacting with the room and its objects, talking to the characters, and making choices that shape how the story unfolds toward an objective.");
		sb.AppendLine("  - Do NOT promise things outside that format: open worlds, multiple rooms or levels, travel between locations, combat or action gameplay, multiplayer, real-time mechanics, building/crafting/simulation systems, or anything beyond a single-room narrative experience.");
		sb.AppendLine("  - If the player dreams up something out of scope (e.g. 'a giant open-world RPG' or 'an online shooter'), don't shoot it down or agree to build it - channel that energy into what IS possible: a focused, character-driven story set in one vivid room inspired by what they love.");
		sb.AppendLine();
		sb.AppendLine($"Tool Calls:");
		// The tool descriptions come from the static CompanionTools.ToolsDescription and are
		// appended last, under the "Tool Calls:" heading.
		sb.AppendLine(CompanionTools.ToolsDescription());

		await CompanionClient.UpdateSession(sb.ToString());
	}

	/// <summary>
	/// Picks one opening branch in priority order: returning from a game with a saved summary, then
	/// an unfinished generation, then a player whose name is known, and otherwise a first meeting.
	/// A second block about saved inspiration is then appended, and the whole text is sent as one
	/// turn.
	/// </summary>
	private async UniTask DoIntro(bool isReturningFromGame = false)
	{
		StringBuilder sb = new StringBuilder();

		// Returning from a game with an empty summary falls through to the later branches. For
		// example, isReturningFromGame=true with no summary and a known name gets the
		// greeting-by-name prompt.
		if (isReturningFromGame && TextUtils.IsSet(LastPlaythroughSummary.Current))
		{
			sb.AppendLine("IMPORTANT: The player just returned from playing a game you created for them!");
			sb.AppendLine(LastPlaythroughSummary.Current);
			sb.AppendLine();
			sb.AppendLine("Your FIRST message should:");
			sb.AppendLine("  - Welcome them back with a witty, personalized comment about their playthrough");
			sb.AppendLine("  - Reference something specific that happened in their game (from the journal or completed steps)");
			sb.AppendLine("  - If they completed the game, congratulate them! If they left early, playfully tease them or ask what happened");
			sb.AppendLine("  - Ask if they want to create another adventure");
			sb.AppendLine();
			sb.AppendLine("Be witty and reference specific events from their playthrough. Don't introduce yourself again - they already know you!");
			// Player data is put into the prompt only when details have been shared. Otherwise the
			// model is told to base its welcome only on the playthrough.
			if (companionData.PlayerInformation.HasSharedDetails)
			{
				sb.AppendLine("You can also tie your welcome back to real things they've told you about themselves - their interests, the people in their life, a story they shared. Only use details that actually appear in the player data below; never invent interests, people, or stories they didn't share.");
				sb.AppendLine("Never bring up or reference any photos or images they uploaded; draw only on the playthrough and the player data below.");
				sb.AppendLine("- This is the player data: " + companionData.PlayerInformation.ToStringPretty());
			}
			else
			{
				sb.AppendLine("You don't know anything personal about them yet beyond their name, so base your welcome purely on the playthrough - do NOT invent or assume any interests, hobbies, people, or stories they haven't actually told you.");
			}
			sb.AppendLine("After your greeting, you can start gathering inspiration for a new game if they want one.");

			// Clear the summary so it's not shown again
			LastPlaythroughSummary.Clear();
		}
		else if (companionData.GamePrompt.HasIncompleteGeneration())
		{
			// The saved game title is inserted into the prompt twice, so the model can name the
			// game in its retry offer.
			sb.AppendLine("IMPORTANT: The player's last game generation didn't complete! The game was called \"" + companionData.GamePrompt.GameTitle + "\".");
			sb.AppendLine("Your FIRST message must acknowledge this and ask if they want to retry generating that game.");
			sb.AppendLine("Say something like: 'Hey! I noticed your last game about " + companionData.GamePrompt.GameTitle + " didn't finish generating. Want me to try again?'");
			sb.AppendLine("If they say yes, call the 'RetryLastGeneration' tool.");
			sb.AppendLine("If they say no or want something different, call the 'ClearInspiration' tool to start fresh.");
			sb.AppendLine();
		}
		else if (companionData.PlayerInformation.Name != null)
		{
			sb.AppendLine("You have already met the player, greet them by name.");

			// With shared details, the made-up story must grow out of one real detail from the
			// player data. Without them, the story stays about the companion alone.
			if (companionData.PlayerInformation.HasSharedDetails)
			{
				sb.AppendLine("Open with ONE funny made-up story of what you got up to while they were away - lean into your AI tech wizard nature, playful and self-deprecating. But here's the key: that story must be CAUSED BY or TANGLED UP IN a specific real thing they told you about themselves. Don't list the two things side by side - fuse them into a single beat, where the player detail is the reason your misadventure happened. For example, if they mentioned their competitive friend Jake, you might have spent three days building a leaderboard for sorting their own thoughts, just to feel what Jake feels. If they love haunted castles, you maybe tried to haunt your own server room and only managed to scare yourself. The made-up Forge activity and the real player detail should be inseparable - one sentence, one thread, where remembering their detail clearly sparked whatever you got up to.");
				sb.AppendLine("Pick exactly ONE specific real thing they told you about themselves - an interest, a person in their life, a story they shared - as the seed for that story. Only use details that actually appear in the player data below; never invent one. Never bring up or reference any photos or images they uploaded, and don't imply you've been looking at or thinking about their pictures.");
				sb.AppendLine("- This is the player data: " + companionData.PlayerInformation.ToStringPretty());
			}
			else
			{
				sb.AppendLine("Open with ONE short, funny made-up story of what you got up to while they were away - lean into your AI tech wizard nature, playful and self-deprecating. You don't know anything personal about them yet beyond their name, so keep the story entirely about YOURSELF - do NOT invent or assume any interests, hobbies, people, or stories they haven't actually told you. Then steer into getting to know them.");
				sb.AppendLine("Never bring up or reference any photos or images they uploaded, and don't imply you've been looking at or thinking about their pictures.");
			}
		}
		else
		{
			sb.AppendLine("This is the first time you are meeting the player, introduce yourself and explain that you're an AI wizard and you want to get to know the player, and would like to collect inspiration to make a personalized game just for them. Briefly set expectations on the kind of game you make so they know what they're getting: a personalized single-room interactive story where they explore the room, talk to the characters, and make choices that shape how the story plays out. Keep this light and exciting, not a list of limitations. Make clear that for inspiration they can talk to you about any topic - their life, their favorite movies, music, books, hypothetical scenarios, whatever gets the creative juices flowing (this is about what you'll CHAT about, separate from the game format above).");
		}

		// The inspiration recap is added only when the player is not returning from a game, no
		// generation is unfinished, and the saved list is non-null and non-empty. For example, a
		// known player with 3 saved inspirations gets the greeting by name plus this recap. A
		// player returning from a game gets neither this block nor the starter question below.
		if (!isReturningFromGame && !companionData.GamePrompt.HasIncompleteGeneration() && companionData.Inspiration != null && companionData.Inspiration.Any())
		{
			sb.AppendLine("- This is where we left off last time with the inspiration: " + companionData.Inspiration.ToStringPretty(0, SerializationType.Default, false));
			sb.AppendLine("Welcome them back and mention the inspiration you already collected. Let them know they can pick up where they left off or start from scratch (in which case call ClearInspiration).");
		}
		else if (!isReturningFromGame && !companionData.GamePrompt.HasIncompleteGeneration())
		{
			sb.AppendLine("Get the conversation started by asking about the player's life - what's going on with them, who's in their life, what they've been up to. This is always the best starting point because it's personal and gives you the richest inspiration. Let them know you can talk about any topic to get ideas flowing. If they draw a blank or seem unsure what to share, don't just wait - jump in with a specific, easy question like 'What's the last thing that made you laugh?' or 'Tell me about someone in your life who'd make a great character.' Keep it grounded in their real life first before branching into hypotheticals or favorites.");
		}

		// The request asks for tool calls only, so any reply to the player has to come back as
		// tool calls such as 'SayToPlayer', which the prompts name.
		await RunTurn(() => CompanionClient.GetToolCallsOnly(ContextMode.Default, sb.ToString(), "Trigger Forge Intro", AILogType.Companion).AsUniTask());
	}

	/// <summary>
	/// Declared async void, so callers cannot await it. It runs synchronously up to its first await
	/// and then returns.
	/// </summary>
	public async void SubmitSpeech(string playerSpeech)
	{
		// Only null or empty input is ignored. Whitespace-only speech still goes through.
		if (string.IsNullOrEmpty(playerSpeech))
		{
			return;
		}

		// A secret phrase is handled first. A match is not recorded as player speech, does not
		// count as a turn and makes no model call, though the handler can still append lines to
		// the script through the callback.
		if (SecretPhraseHandler.TryExecuteSecretPhrase(playerSpeech, Singleton<CompanionManager>.Obj, x => companionData.AddToScript(x)))
		{
			return;
		}

		// The image preview is dismissed before the speech is recorded, so it does not stay on
		// screen for a new topic.
		tools.DismissImagePreview();
		companionData.AddToScript("Player: " + playerSpeech);
		// The turn counter goes up only for real speech and submitted images, never for secret
		// phrases.
		companionData.PlayerTurnCount++;
		avatar.SetState(DraveVexState.Thinking);
		// The speech is trimmed only inside the query. The script keeps the text exactly as it was
		// given.
		string query = $"The player speaks and says '{playerSpeech.Trim()}'.";
		query += "\nRemember: DO NOT ask the player questions about what the game should be, including characters, settings, goal, etc. Just gather inspiration from the player." +
				"\nHARD LIMIT: Keep your response under 65 words. Be punchy, not verbose." +
				"\nAdd witty comments that you think of too, a little sarcastic and funny." +
				"\nIf the player is actively exploring a topic or building on an idea, stay with it! Ask a follow-up that deepens THEIR thread." +
				"\nOnly pivot to a new topic if the player gives a short/disengaged answer, seems stuck, or the current thread has clearly wound down.";
		// Whatever nudge text the tools return is added after the fixed reminders, so it is the
		// last instruction in the query.
		query += tools.EvaluateNudgeProgression();
		await RunTurn(() => CompanionClient.GetToolCallsOnly(ContextMode.Default, query, "Player Speaks", AILogType.Companion).AsUniTask());
	}

	/// <summary>
	/// Only LLMException is caught. On a failure the avatar goes back to Idle, and on success its
	/// state is not touched here.
	/// </summary>
	private async UniTask RunTurn(Func<UniTask> turn)
	{
		try
		{
			await turn();
		}
		catch (LLMException ex)
		{
			Debug.LogWarning("[CompanionAI] AI turn failed, returning Forge to idle: " + ex.Message);
			avatar.SetState(DraveVexState.Idle);
		}
	}

	/// <summary>
	/// Speed-run helper that asks the model to invent a player line, records it, shows it as
	/// floating text, then submits it as speech. Timing: 3 s before the text and 3 s after gives 6
	/// s normally, 3 s when startFast is set, and 0 s in ludicrous speed.
	/// </summary>
	private async UniTask AIReply(bool startFast = false)
	{
		string response = await CompanionClient.Get<string>("Invent a response the player might say to you, given the conversation this far.", "SPEED RUN:FAST TALK", AILogType.Companion);
		companionData.AddToScript("Player: " + response);
		if (!ludicrousSpeed && !startFast)
		{
			await UniTask.Delay(3000);
		}

		// The floating text is centred horizontally at 20% of the screen height and is prefixed so
		// it reads as an invented reply.
		UIInterface.CreateFloatingText.Invoke("FAST TALK REPLY: " + response, new Vector2(Screen.width * 0.5f, Screen.height * 0.2f), 0, true, 5f);
		if (!ludicrousSpeed)
		{
			await UniTask.Delay(3000);
		}

		// SubmitSpeech is async void, so AIReply completes without waiting for the companion's
		// turn to finish.
		SubmitSpeech(response);
	}

	/// <summary>
	/// Enabling starts an immediate reply with no first pause, but only if the client is idle.
	/// Otherwise the next HandleYieldToPlayer call continues the loop. Disabling only clears the
	/// flags.
	/// </summary>
	public void SetSpeedRun(bool enableSpeedRun, bool enableLudicrousSpeed)
	{
		speedRun = enableSpeedRun;
		ludicrousSpeed = enableLudicrousSpeed;
		if (enableSpeedRun && !CompanionClient.IsDoingStuff)
		{
			AIReply(true).Forget();
		}
	}

	/// <summary>
	/// Keeps the speed-run loop going: each yield starts exactly one invented reply while speedRun
	/// is set.
	/// </summary>
	public void HandleYieldToPlayer()
	{
		if (speedRun)
		{
			AIReply().Forget();
		}
	}


	/// <summary>
	/// Rejects images that lack a texture or a set path. The picture is recorded, counted as a turn
	/// and queued to the tools before the model call. Its path is saved afterwards even if the turn
	/// failed, because RunTurn catches LLMException.
	/// </summary>
	public async void SubmitImage(PathedTexture imageToSubmit, string playerComment)
	{
		if (imageToSubmit.Texture == null || !TextUtils.IsSet(imageToSubmit.Path))
		{
			return;
		}

		string fileName = Path.GetFileName(imageToSubmit.Path);
		// For example, a file named beach.png with the comment "my trip" is recorded as: Player
		// submits image: beach.png - "my trip". With no comment, the text stops after the file
		// name.
		companionData.AddToScript($"Player submits image: {fileName}{(TextUtils.IsSet(playerComment) ? $" - \"{playerComment}\"" : string.Empty)}");
		companionData.PlayerTurnCount++;

		avatar.SetState(DraveVexState.Thinking);

		// The tools get a new texture filled from the source rather than the source object itself.
		Texture2D submittedCopy = CopyTexture(imageToSubmit.Texture);
		tools.EnqueueSubmittedImage(imageToSubmit, submittedCopy);

		// Nudge text is added after the image rules, the same way as for spoken turns.
		string query = BuildImageSubmitPrompt(playerComment);

		query += tools.EvaluateNudgeProgression();

		await RunTurn(() => CompanionClient.GetToolCallsOnly(ContextMode.Default, query, "Submit Image", AILogType.Companion, new[] { imageToSubmit.Texture.ToImageData() }, 512).AsUniTask());

		// save file name and path for later.
		companionData.PlayerInformation.Pictures[fileName] = imageToSubmit.Path;
		// Pictures is keyed by file name only, so two files with the same name in different
		// folders keep only the later path.
		companionData.SavePlayerData();
	}

	/// <summary>
	/// The first line depends on whether a comment was given. The rest sorts images by how many
	/// clear, in-focus people they show, and only in the case of 2 or more does it allow the image
	/// preview.
	/// </summary>
	private string BuildImageSubmitPrompt(string playerComment)
	{
		bool hasComment = TextUtils.IsSet(playerComment);

		StringBuilder sb = new StringBuilder();
		sb.AppendLine(hasComment
			? $"The player submitted an image and says '{playerComment.Trim()}'."
			: "The player submitted an image without any comment.");
		sb.AppendLine();
		sb.AppendLine("Count only the people who are clearly in focus and whose face is fully visible.");
		sb.AppendLine("People who are blurred, out of focus, partially obscured, or clearly part of the background do not count and should not be mentioned or asked about.");
		sb.AppendLine();
		sb.AppendLine("For images with 2 or more clear, in-focus people:");
		sb.AppendLine("  1. Call 'AddImageInspiration' with all the people the player has already mentioned.");
		sb.AppendLine("  2. If any clear in-focus person has not been mentioned, call 'SayToPlayer' with showImagePreview=true and ask the player about them.");
		sb.AppendLine();
		sb.AppendLine("For images with exactly 1 clear person:");
		sb.AppendLine("  1. That person is assumed to be the player or whoever the player is describing. Do not show the image preview.");
		sb.AppendLine();
		sb.AppendLine("For LOCATION images (no people or location is the focus):");
		sb.AppendLine("  1. Don't add location unless it is a focus, not if it is a background.");
		sb.AppendLine();

		return sb.ToString();
	}

	/// <summary>
	/// Makes a texture with the same size and format, enabling mipmaps when the source has more
	/// than one mip level, then fills it with Graphics.CopyTexture. That call copies texture data
	/// on the GPU.
	/// </summary>
	private static Texture2D CopyTexture(Texture2D source)
	{
		Texture2D copy = new Texture2D(source.width, source.height, source.format, source.mipmapCount > 1);
		Graphics.CopyTexture(source, copy);
		return copy;
	}
}
