// Stand-in for the player's eyes and mouse on the 3D scene: the objects the scene names (HostPointer.Targets) that the main
// camera has on screen are listed under [scene] by the host console's `ui`; `click <name>` points the mouse at a spot of the
// object that no other listed object hides and presses the left button for a frame, so the game's own pointer and raycast
// code takes the click.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public static class HostPointer
    {
        /// <summary>The clickable scene objects with the name the player reads on them (the scene that holds them sets this).</summary>
        public static Func<IEnumerable<(GameObject obj, string label)>> Targets = () => Enumerable.Empty<(GameObject, string)>();

#pragma warning disable CA2255
        [ModuleInitializer]
#pragma warning restore CA2255
        internal static void Install() => HostUi.Sources.Add(Roots);

        private static IEnumerable<HostUiRoot> Roots()
        {
            var cam = Camera.main;
            if (cam == null) yield break;
            var shown = Targets().Where(t => t.obj != null && t.obj.activeInHierarchy && OnScreen(t.obj, cam))
                .Select(t => (HostUiNode)new ObjectNode(t.obj, t.label)).ToList();
            if (shown.Count > 0) yield return new HostUiRoot { Title = "scene", Order = float.MinValue, Node = new ListNode(shown) };
        }

        /// <summary>True when the centre of <paramref name="obj"/>'s colliders is in front of the camera and inside the screen.</summary>
        public static bool OnScreen(GameObject obj, Camera cam)
        {
            var colliders = obj.GetComponentsInChildren<Collider>().Where(c => c.enabled).ToList();
            if (colliders.Count == 0) return false;
            var p = cam.WorldToScreenPoint(colliders.Select(c => c.bounds.center).Aggregate((a, b) => a + b) / colliders.Count);
            return p.z > 0 && p.x >= 0 && p.y >= 0 && p.x <= Screen.width && p.y <= Screen.height;
        }

        /// <summary>Where on screen the mouse sees <paramref name="obj"/>: the first of its colliders' bounds centre and points around it
        /// whose ray from the camera meets it before any other listed object; null when it is off screen, behind the camera or hidden.</summary>
        public static Vector2? ScreenPoint(GameObject obj, Camera cam)
        {
            var colliders = obj.GetComponentsInChildren<Collider>().Where(c => c.enabled).ToList();
            if (colliders.Count == 0) return null;
            var b = colliders[0].bounds;
            foreach (var c in colliders.Skip(1)) b.Encapsulate(c.bounds);
            var listed = new HashSet<Transform>(Targets().Where(t => t.obj != null && t.obj.activeInHierarchy).Select(t => t.obj.transform));
            // A hit belongs to the nearest listed object above its collider, as a click takes it (a thing held by a character is its own).
            Transform Owner(Transform t) { while (t != null && !listed.Contains(t)) t = t.parent; return t; }
            foreach (var f in new[] { Vector3.zero, new Vector3(0, .5f, 0), new Vector3(0, -.5f, 0), new Vector3(.5f, 0, .5f), new Vector3(-.5f, 0, -.5f), new Vector3(.5f, 0, -.5f), new Vector3(-.5f, 0, .5f) })
            {
                var p = cam.WorldToScreenPoint(b.center + Vector3.Scale(b.extents, f * 1.6f));
                if (p.z <= 0 || p.x < 0 || p.y < 0 || p.x > Screen.width || p.y > Screen.height) continue;
                var first = Physics.RaycastAll(cam.ScreenPointToRay(p), cam.farClipPlane).OrderBy(h => h.distance)
                    .Select(h => Owner(h.collider.transform)).FirstOrDefault(o => o != null);
                if (first == obj.transform) return p;
            }
            return null;
        }

        /// <summary>Points the mouse at <paramref name="obj"/> and presses the left button for the next frame; false when it is not in view.</summary>
        public static bool Click(GameObject obj)
        {
            var cam = Camera.main;
            var at = cam != null ? ScreenPoint(obj, cam) : null;
            if (at == null) return false;
            Input.mousePosition = at.Value;
            Input.PressKey(KeyCode.Mouse0);
            return true;
        }

        private sealed class ListNode : HostUiNode
        {
            private readonly List<HostUiNode> items;
            public ListNode(List<HostUiNode> items) => this.items = items;
            public override string Kind => "Scene";
            public override string Name => null;
            public override string Text => null;
            public override bool Enabled => true;
            public override IEnumerable<HostUiNode> Children => items;
        }

        private sealed class ObjectNode : HostUiNode
        {
            private readonly GameObject obj;
            private readonly string label;
            public ObjectNode(GameObject obj, string label) { this.obj = obj; this.label = label; }
            public override string Kind => "Object";
            public override string Name => obj.name;
            public override string Text => label == obj.name ? null : label;
            public override bool Enabled => true;
            public override IEnumerable<HostUiNode> Children => Enumerable.Empty<HostUiNode>();
            public override bool Clickable => true;
            public override void Click()
            {
                if (!HostPointer.Click(obj)) HostConsole.Out.WriteLine($"click: '{obj.name}' is not in view (off screen or hidden behind other objects)");
            }
        }
    }
}
