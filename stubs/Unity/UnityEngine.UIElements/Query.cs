// Stands in for Unity (UnityEngine.UIElements: Q and Query over a subtree).
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    /// <summary>Finds elements in a subtree (the element itself included) by type, name and classes.</summary>
    public static class UQueryExtensions
    {
        /// <summary>The first element of type T (depth first, in child order) with the name and all the classes.</summary>
        public static T Q<T>(this VisualElement e, string name = null, string className = null) where T : VisualElement
        {
            return e.Query<T>(name, className).First();
        }

        public static T Q<T>(this VisualElement e, string name, params string[] classes) where T : VisualElement
        {
            return e.Query<T>(name, classes).First();
        }

        public static VisualElement Q(this VisualElement e, string name = null, string className = null)
        {
            return e.Q<VisualElement>(name, className);
        }

        public static VisualElement Q(this VisualElement e, string name, params string[] classes)
        {
            return e.Q<VisualElement>(name, classes);
        }

        public static UQueryBuilder<VisualElement> Query(this VisualElement e, string name = null, string className = null)
        {
            return e.Query<VisualElement>(name, className);
        }

        public static UQueryBuilder<T> Query<T>(this VisualElement e, string name = null, string className = null) where T : VisualElement
        {
            return new UQueryBuilder<T>(e, name, className == null ? null : new[] { className });
        }

        public static UQueryBuilder<T> Query<T>(this VisualElement e, string name, params string[] classes) where T : VisualElement
        {
            return new UQueryBuilder<T>(e, name, classes);
        }
    }

    /// <summary>A query over a subtree; filters by name, classes and predicates, then lists the matches.</summary>
    public struct UQueryBuilder<T> where T : VisualElement
    {
        private readonly VisualElement root;
        private readonly string name;
        private readonly List<string> classes;
        private readonly List<Func<T, bool>> predicates;

        public UQueryBuilder(VisualElement visualElement) : this(visualElement, null, null) { }

        internal UQueryBuilder(VisualElement root, string name, string[] classes)
        {
            this.root = root;
            this.name = name;
            this.classes = new List<string>();
            if (classes != null)
            {
                foreach (string c in classes)
                {
                    if (!string.IsNullOrEmpty(c)) this.classes.Add(c);
                }
            }
            predicates = new List<Func<T, bool>>();
        }

        /// <summary>Also requires the class.</summary>
        public UQueryBuilder<T> Class(string classname)
        {
            classes.Add(classname);
            return this;
        }

        /// <summary>Also requires the predicate.</summary>
        public UQueryBuilder<T> Where(Func<T, bool> selectorPredicate)
        {
            predicates.Add(selectorPredicate);
            return this;
        }

        /// <summary>
        /// The matches are collected once, here, so the state lists the tree as it stood when Build
        /// ran and later changes to the tree are not seen. Unity's UQueryState instead keeps the
        /// rules and runs them on the tree again each time First, Last, ToList or ForEach is
        /// called.
        /// </summary>
        public UQueryState<T> Build() => new UQueryState<T>(Matches());

        public List<T> ToList() => Matches();

        public void ToList(List<T> results) => results.AddRange(Matches());

        public T First()
        {
            List<T> all = Matches(true);
            return all.Count > 0 ? all[0] : null;
        }

        public T Last()
        {
            List<T> all = Matches();
            return all.Count > 0 ? all[all.Count - 1] : null;
        }

        public void ForEach(Action<T> funcCall)
        {
            foreach (T t in Matches()) funcCall(t);
        }

        public List<T2> ForEach<T2>(Func<T, T2> funcCall)
        {
            var list = new List<T2>();
            foreach (T t in Matches()) list.Add(funcCall(t));
            return list;
        }

        private List<T> Matches(bool firstOnly = false)
        {
            var result = new List<T>();
            if (root != null) Walk(root, result, firstOnly);
            return result;
        }

        private bool Walk(VisualElement e, List<T> result, bool firstOnly)
        {
            if (e is T t && Accepts(t))
            {
                result.Add(t);
                if (firstOnly) return true;
            }
            foreach (VisualElement c in e.HierarchyChildren)
            {
                if (Walk(c, result, firstOnly)) return true;
            }
            return false;
        }

        private bool Accepts(T e)
        {
            if (!string.IsNullOrEmpty(name) && e.name != name) return false;
            foreach (string c in classes)
            {
                if (!e.ClassListContains(c)) return false;
            }
            foreach (Func<T, bool> p in predicates)
            {
                if (!p(e)) return false;
            }
            return true;
        }
    }

    /// <summary>The matches of a built query.</summary>
    public struct UQueryState<T> : IEnumerable<T> where T : VisualElement
    {
        private readonly List<T> matches;

        internal UQueryState(List<T> matches) { this.matches = matches; }

        public T First() => matches.Count > 0 ? matches[0] : null;

        public T Last() => matches.Count > 0 ? matches[matches.Count - 1] : null;

        public List<T> ToList() => new List<T>(matches);

        public void ForEach(Action<T> funcCall)
        {
            foreach (T t in matches) funcCall(t);
        }

        public IEnumerator<T> GetEnumerator() => matches.GetEnumerator();

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
