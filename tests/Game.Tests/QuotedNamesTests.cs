/*
 * Generates a game from a free-text idea against a locally started backend and checks the cast and
 * the steps that come out of it. The idea names one relative and asks for a pick-up followed by a
 * put-on, so every step must be a talk to that relative, a pick-up of the lantern or a use of the
 * lantern on the well. The host is stopped in the finally block even when an assertion fails.
 */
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
                // Besides the idea, the helper takes a location id, a room title and the hero's
                // name, and it returns both the suggestion and the built game definition.
                var (suggestion, game) = GeneratorTests.GenerateFromIdea(idea, "loc_orchard", "A moonlit orchard", "Benedikt");

                // Assert.Equal compares these as ordered sequences, so the hero passed as an
                // argument must come first as the player, and the aunt from the idea must follow
                // as a non-player.
                Assert.Equal(new[] { ("Benedikt", true), ("Henrike", false) }, suggestion.Characters.Select(c => (c.Name, c.IsPlayer)));
                // The game keeps the player's name in lower case, while the suggestion keeps the
                // capitalised form.
                Assert.Equal("benedikt", game.PlayerName);
                // The steps the request lists characters for ("Characters: "benedikt", "henrike"") talk to Henrike, never to the text between the names.
                Assert.All(game.Steps, s => Assert.True(s.Verb is TalkToVerb t && (string)t.Character == "henrike" || s.Verb is PickUpVerb { Target: "copper_lantern" }
                    || s.Verb is UseOnTargetVerb { Item: "copper_lantern", Target: "stone_well" }, s.Name + ": " + s.Verb.GetType().Name));
                // At least one step has to be the put-on use, so a game made only of talks and
                // pick-ups fails here.
                Assert.Contains(game.Steps, s => s.Verb is UseOnTargetVerb);
                Assert.Contains(game.Steps, s => s.IsFinalStep);
            }
            finally { host.StopAsync().GetAwaiter().GetResult(); }
        }
    }
}
