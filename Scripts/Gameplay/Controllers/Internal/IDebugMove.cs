/*
 * Read-only movement debug data: last stuck time and colliding object names.
 */
using System.Collections.Generic;

namespace Gameplay.Controllers.Internal
{
    internal interface IDebugMove
    {
        float LastStuckTime { get; }
        IEnumerable<string> CollisionNames { get; }
    }
}
