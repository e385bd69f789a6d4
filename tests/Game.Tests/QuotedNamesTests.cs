using System.Linq;
using AILib;
using LanriNia;
using PelnoRo;
using PelnoRo.Models;
using Xunit;
using static Game.Tests.Harness;

namespace Game.Tests
{
    public class QuotedNamesTests
    {
        [Fact]
        public void AnIdeaNamingAPersonGeneratesWithTheHeroAsPlayerThePersonAsCharacterAndAPutAsAUse()
        {
            const string idea = "a moonlit orchard at the edge of the village. My aunt Henrike tends the old apple trees. I must find the copper lantern and put the lantern on the stone well";
            var host = StartBackend();
            try
            {
                var (suggestion, game) = OnLoop(async () =>
                {
                    var llm = (await GeneratorTests.SignInAndSetUpSwitchboard()).StoryLLM;
                    // The idea as the companion files it, and the hero named on the Generate popup; the request as StartGameNow sends it.
                    var inspiration = new Inspiration();
                    inspiration.InspirationEntries.Add(new InspirationEntry { Id = "loc_orchard", Category = InspirationCategory.Location, Inspiration = idea, InspirationSummary = "A moonlit orchard", Progress = 100 });
                    inspiration.InspirationEntries.Add(new InspirationEntry { Id = "char_player", Category = InspirationCategory.Character, Inspiration = "The player's character in the story.", CharacterName = "Benedikt", IsPlayer = true, Progress = 10 });
                    var suggestion = await llm.Get<GameSuggestion>("Start a game with the inspiration you have collected:\n" + TextUtils.ToStringPretty(inspiration, 0, SerializationType.SNAKE)
                        + "\nNotes on the type of game that can be generated:\n- The game must have at least 2 characters (counting the player), preferably 3, and at most 4.", "Start Game Now");
                    var prompt = new GamePrompt { GameTitle = suggestion.Title, GameSummary = suggestion.StorySummary, GameDescription = suggestion.GameDescription, GameFictionGenre = suggestion.FictionGenre,
                        GameVisualStyle = suggestion.VisualStyle, Objective = suggestion.Objective, Room = suggestion.Room, Characters = suggestion.Characters, Inspiration = inspiration };
                    var def = AIGameDefinition.CreateNew();
                    AIGameDefinition.SetCurrentGame(def);
                    await GameGenerator.Obj.GenerateGame(prompt, def);
                    return (suggestion, def);
                }, 600);

                Assert.Equal(new[] { ("Benedikt", true), ("Henrike", false) }, suggestion.Characters.Select(c => (c.Name, c.IsPlayer)));
                Assert.Equal("benedikt", game.PlayerName);
                // The steps the request lists characters for ("Characters: "benedikt", "henrike"") talk to Henrike, never to the text between the names.
                Assert.All(game.Steps, s => Assert.True(s.Verb is TalkToVerb t && (string)t.Character == "henrike" || s.Verb is PickUpVerb { Target: "copper_lantern" }
                    || s.Verb is UseOnTargetVerb { Item: "copper_lantern", Target: "stone_well" }, s.Name + ": " + s.Verb.GetType().Name));
                Assert.Contains(game.Steps, s => s.Verb is UseOnTargetVerb);
                Assert.Contains(game.Steps, s => s.IsFinalStep);
            }
            finally { host.StopAsync().GetAwaiter().GetResult(); }
        }
    }
}
