// Stand-in for UnityEngine.Rendering.ContextContainer: the frame data handed to render passes, one item of each type.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public class ContextContainer
    {
        readonly Dictionary<Type, ContextItem> m_Items = new Dictionary<Type, ContextItem>();
        public T Get<T>() where T : ContextItem, new() => m_Items.TryGetValue(typeof(T), out ContextItem i) ? (T)i : Create<T>();
        public T Create<T>() where T : ContextItem, new()
        {
            var item = new T();
            m_Items[typeof(T)] = item;
            return item;
        }
        public bool Contains<T>() where T : ContextItem, new() => m_Items.ContainsKey(typeof(T));
    }
}
