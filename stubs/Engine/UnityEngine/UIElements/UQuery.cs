// Stand-in for UI Toolkit (UnityEngine.UIElements): Q/Query lookups by type, name and class over an element and its descendants.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.UIElements
{
    public struct UQueryBuilder<T> : IEquatable<UQueryBuilder<T>> where T : VisualElement
    {
        private readonly VisualElement m_Root;
        private readonly List<Func<VisualElement, bool>> m_Filters;

        public UQueryBuilder(VisualElement visualElement)
        {
            m_Root = visualElement;
            m_Filters = new List<Func<VisualElement, bool>>();
        }

        private UQueryBuilder(VisualElement root, List<Func<VisualElement, bool>> filters)
        {
            m_Root = root;
            m_Filters = filters;
        }

        private UQueryBuilder<T> With(Func<VisualElement, bool> f)
        {
            var list = new List<Func<VisualElement, bool>>(m_Filters ?? new List<Func<VisualElement, bool>>()) { f };
            return new UQueryBuilder<T>(m_Root, list);
        }

        public UQueryBuilder<T> Class(string classname) => With(e => e.ClassListContains(classname));
        public UQueryBuilder<T> Name(string id) => With(e => e.name == id);
        public UQueryBuilder<T> Where(Func<T, bool> selectorPredicate) => With(e => e is T t && selectorPredicate(t));
        public UQueryBuilder<T> Enabled() => With(e => e.enabledInHierarchy);
        public UQueryBuilder<T> Visible() => With(e => e.visible);
        public UQueryBuilder<T2> OfType<T2>(string name = null, params string[] classes) where T2 : VisualElement =>
            new UQueryBuilder<T2>(m_Root, Filters(name, classes).Concat(m_Filters ?? Enumerable.Empty<Func<VisualElement, bool>>()).ToList());
        public UQueryBuilder<T2> Descendents<T2>(string name = null, params string[] classes) where T2 : VisualElement => OfType<T2>(name, classes);
        /// <summary>
        /// Every filter, old and new, joins one test run on each element under the root, so no
        /// earlier match is kept as an ancestor. In Unity, Children matches only direct children of
        /// the earlier match, and Descendents only elements below it.
        /// </summary>
        public UQueryBuilder<T2> Children<T2>(string name = null, params string[] classes) where T2 : VisualElement => OfType<T2>(name, classes);
        public UQueryBuilder<T> Build() => this;

        internal static List<Func<VisualElement, bool>> Filters(string name, IEnumerable<string> classes)
        {
            var list = new List<Func<VisualElement, bool>>();
            if (!string.IsNullOrEmpty(name)) list.Add(e => e.name == name);
            if (classes != null)
                foreach (var c in classes.Where(c => !string.IsNullOrEmpty(c)))
                    list.Add(e => e.ClassListContains(c));
            return list;
        }

        private IEnumerable<T> Matches()
        {
            if (m_Root == null) yield break;
            var filters = m_Filters ?? new List<Func<VisualElement, bool>>();
            var stack = new Stack<VisualElement>();
            stack.Push(m_Root);
            while (stack.Count > 0)
            {
                var e = stack.Pop();
                if (e is T t && filters.All(f => f(e))) yield return t;
                for (int i = e.hierarchy.childCount - 1; i >= 0; i--) stack.Push(e.hierarchy[i]);
            }
        }

        public T First() => Matches().FirstOrDefault();
        public T Last() => Matches().LastOrDefault();
        public T AtIndex(int index) => Matches().Skip(index).FirstOrDefault();
        public List<T> ToList() => Matches().ToList();
        public void ToList(List<T> results) => results.AddRange(Matches());
        public void ForEach(Action<T> funcCall) { foreach (var t in Matches().ToList()) funcCall(t); }
        public List<T2> ForEach<T2>(Func<T, T2> funcCall) => Matches().ToList().Select(funcCall).ToList();
        public void ForEach<T2>(List<T2> result, Func<T, T2> funcCall) => result.AddRange(Matches().ToList().Select(funcCall));
        public IEnumerator<T> GetEnumerator() => Matches().GetEnumerator();

        public bool Equals(UQueryBuilder<T> other) => m_Root == other.m_Root && m_Filters == other.m_Filters;
        public override bool Equals(object obj) => obj is UQueryBuilder<T> q && Equals(q);
        public override int GetHashCode() => HashCode.Combine(m_Root, m_Filters);
        public static bool operator ==(UQueryBuilder<T> a, UQueryBuilder<T> b) => a.Equals(b);
        public static bool operator !=(UQueryBuilder<T> a, UQueryBuilder<T> b) => !a.Equals(b);
    }

    /// <summary>Lookups by name and one class (the forms the game calls).</summary>
    public static class UQueryExtensions
    {
        public static T Q<T>(this VisualElement e, string name = null, string className = null) where T : VisualElement =>
            e.Query<T>(name, className).First();
        public static VisualElement Q(this VisualElement e, string name = null, string className = null) => e.Q<VisualElement>(name, className);

        public static UQueryBuilder<VisualElement> Query(this VisualElement e, string name = null, string className = null) => e.Query<VisualElement>(name, className);
        public static UQueryBuilder<T> Query<T>(this VisualElement e, string name = null, string className = null) where T : VisualElement
        {
            var q = new UQueryBuilder<T>(e);
            if (!string.IsNullOrEmpty(name)) q = q.Name(name);
            if (!string.IsNullOrEmpty(className)) q = q.Class(className);
            return q;
        }
        public static UQueryBuilder<VisualElement> Query(this VisualElement e) => new UQueryBuilder<VisualElement>(e);
    }
}
