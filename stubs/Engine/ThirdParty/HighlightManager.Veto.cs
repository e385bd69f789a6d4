// Stand-in for HighlightPlus' HighlightManager highlight-start hook (handlers may veto highlighting an object); nothing is highlighted.
using System;
using UnityEngine;

namespace HighlightPlus
{
    public partial class HighlightManager
    {
        public event Func<GameObject, bool> OnObjectHighlightStart;
    }
}
