using System.Collections.Generic;
using Cysharp.Threading.Tasks;

namespace GameLogic.Internal
{
    // A step that renders its assets ahead of play from a pristine game definition.
    internal interface IPreRenderable
    {
        /// <summary>
        /// Name used to identify this step.
        /// </summary>
        string                        PreRenderName { get; }
        bool                          IsPreRendered { get; }
        IEnumerable<string>           AllAssetPaths { get; }
        /// <summary>
        /// Takes the pristine definition so rendering works from the unmodified game data.
        /// </summary>
        UniTask Render(AIGameDefinition pristineGame);
    }
}
