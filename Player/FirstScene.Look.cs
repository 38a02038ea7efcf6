// The look part of the first scene: the street look with its key light, the rider's rim and fill, and the global volume
// whose profile the look edits (no lamps, materials or sky: art, blank); the street art switch (its pieces are art: none).
using NorvaLor.Look;
using UnityEngine;
using UnityEngine.Rendering;

namespace NorvaLor.Player
{
    static partial class FirstScene
    {
        static partial void AddLook()
        {
            var go = new GameObject("Street look");
            go.SetActive(false);
            var look = go.AddComponent<StreetLook>();
            look.key = Lamp("Key light", LightType.Directional, go.transform);
            look.key.transform.rotation = Quaternion.Euler(12f, -30f, 0f);
            look.riderRim = Lamp("Rider rim", LightType.Directional, go.transform);
            look.riderFill = Lamp("Rider fill", LightType.Directional, go.transform);
            look.lamps = new Light[0];
            var volumeObject = new GameObject("Global Volume");
            volumeObject.transform.SetParent(go.transform, false);
            look.volume = volumeObject.AddComponent<Volume>();
            look.volume.isGlobal = true;
            look.volume.sharedProfile = ScriptableObject.CreateInstance<VolumeProfile>();
            look.volume.sharedProfile.name = "Street";
            go.SetActive(true);
            new GameObject("Street art").AddComponent<SampleBlockSwitch>();
        }

        static Light Lamp(string name, LightType type, Transform parent)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            var light = go.AddComponent<Light>();
            light.type = type;
            return light;
        }
    }
}
