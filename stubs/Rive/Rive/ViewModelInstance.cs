// Stand-in for Rive.ViewModelInstance: a view-model instance: its properties by name with their values (a Get of the wrong type or an unknown name answers null).
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace Rive
{
    public sealed class ViewModelInstance
    {
        readonly Dictionary<string, object> m_Properties = new Dictionary<string, object>();
        public string ViewModelName { get; }

        internal ViewModelInstance(File file, File.ArtboardData data)
        {
            ViewModelName = data.viewModel ?? data.name;
            foreach (var p in data.properties)
            {
                object prop;
                switch (p.type)
                {
                    case ViewModelDataType.String: prop = new ViewModelInstanceStringProperty { Value = p.value ?? "" }; break;
                    case ViewModelDataType.Number: prop = new ViewModelInstanceNumberProperty { Value = p.value != null ? float.Parse(p.value, CultureInfo.InvariantCulture) : 0f }; break;
                    case ViewModelDataType.Boolean: prop = new ViewModelInstanceBooleanProperty { Value = p.value == "true" }; break;
                    case ViewModelDataType.Trigger: prop = new ViewModelInstanceTriggerProperty(); break;
                    case ViewModelDataType.Color: prop = new ViewModelInstanceColorProperty { Value32 = ParseColor(p.value) }; break;
                    case ViewModelDataType.Enum:
                        ViewModelEnumData e = null;
                        foreach (ViewModelEnumData d in file.ViewModelEnums) if (d.Name == p.name) e = d;
                        var values = e != null ? new List<string>(e.Values) : new List<string> { p.value ?? "" };
                        prop = new ViewModelInstanceEnumProperty(values) { Value = p.value ?? (values.Count > 0 ? values[0] : "") };
                        break;
                    // Properties of type List, ViewModel or None get no entry, so a lookup of
                    // their name answers null. A Rive view-model instance does hold nested
                    // view-model and list properties.
                    default: continue;
                }
                m_Properties[p.name] = prop;
            }
        }

        static Color32 ParseColor(string s)
        {
            if (string.IsNullOrEmpty(s)) return new Color32(0, 0, 0, 255);
            s = s.TrimStart('#');
            uint v = uint.Parse(s, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            if (s.Length <= 6) v = (v << 8) | 0xFF;
            return new Color32((byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v);
        }

        T Get<T>(string name) where T : class => m_Properties.TryGetValue(name, out object p) ? p as T : null;
        public ViewModelInstanceStringProperty GetStringProperty(string name) => Get<ViewModelInstanceStringProperty>(name);
        public ViewModelInstanceNumberProperty GetNumberProperty(string name) => Get<ViewModelInstanceNumberProperty>(name);
        public ViewModelInstanceBooleanProperty GetBooleanProperty(string name) => Get<ViewModelInstanceBooleanProperty>(name);
        public ViewModelInstanceTriggerProperty GetTriggerProperty(string name) => Get<ViewModelInstanceTriggerProperty>(name);
        public ViewModelInstanceColorProperty GetColorProperty(string name) => Get<ViewModelInstanceColorProperty>(name);
        public ViewModelInstanceEnumProperty GetEnumProperty(string name) => Get<ViewModelInstanceEnumProperty>(name);
    }
}
