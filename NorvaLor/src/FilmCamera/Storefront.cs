using UnityEngine;

namespace NorvaLor.FilmCamera
{
    // The three shop fronts of the film sets (-filmSet taqueria, coffee, liquor): one storey of
    // plaster with a lit window, a door, an awning and a glowing sign box over it, built from
    // meshes under the given root. The fronts differ by their colours.
    public sealed class Storefront
    {
        public static readonly Storefront Taqueria = new Storefront("taqueria",
            new Color(0.78f, 0.42f, 0.22f), new Color(0.1f, 0.45f, 0.2f), new Color(6f, 2.2f, 0.6f));
        public static readonly Storefront Coffee = new Storefront("coffee",
            new Color(0.42f, 0.3f, 0.22f), new Color(0.12f, 0.1f, 0.08f), new Color(5f, 4f, 2.5f));
        public static readonly Storefront Liquor = new Storefront("liquor",
            new Color(0.5f, 0.5f, 0.52f), new Color(0.5f, 0.06f, 0.05f), new Color(1.2f, 4f, 6f));

        public readonly string Name;
        public readonly Color Wall, Awning, Sign;

        Storefront(string name, Color wall, Color awning, Color sign)
        {
            Name = name; Wall = wall; Awning = awning; Sign = sign;
        }

        public static void Build(Transform root, Material lit, Material glow, Material lights, Storefront shop)
        {
            var lib = FilmSets.Lib;
            // The front faces -z; the shop is 8 m wide, 4.2 m high and 6 m deep.
            var plaster = FilmSets.Surface(lit, lib ? lib.plaster : null, lib ? lib.plasterNormal : null, shop.Wall, 0.12f);
            var body = new SolidMesh();
            body.Box(new Vector3(-4f, 0f, 0f), new Vector3(4f, 4.2f, 6f));
            body.Box(new Vector3(-4.2f, 4.2f, -0.1f), new Vector3(4.2f, 4.5f, 6.1f)); // parapet
            FilmSets.Part(root, shop.Name + " walls", body.ToMeshUV(shop.Name + " walls", 2f, 2f), plaster, true);

            // The window and the door glass stand 5 cm proud of the wall and glow warm from inside.
            var glass = new SolidMesh();
            glass.Box(new Vector3(-3.4f, 0.8f, -0.05f), new Vector3(0.6f, 2.9f, 0f));
            glass.Box(new Vector3(1.4f, 0f, -0.05f), new Vector3(2.6f, 2.4f, 0f));
            FilmSets.Part(root, shop.Name + " glass", glass.ToMesh(shop.Name + " glass"),
                FilmSets.Glow(glow, new Color(0.2f, 0.18f, 0.12f), new Color(1.6f, 1.2f, 0.7f), 0.9f), false);

            // The awning slopes from the wall out over the pavement; the sign box sits above it.
            var awning = new SolidMesh();
            awning.Quad(new Vector3(-3.6f, 3.3f, 0f), new Vector3(-3.6f, 2.9f, -1.4f), new Vector3(0.8f, 2.9f, -1.4f), new Vector3(0.8f, 3.3f, 0f));
            FilmSets.Part(root, shop.Name + " awning", awning.ToMesh(shop.Name + " awning"), FilmSets.Tint(lit, shop.Awning, 0.3f), true);
            var sign = new SolidMesh();
            sign.Box(new Vector3(-3f, 3.45f, -0.35f), new Vector3(3f, 4.05f, 0f));
            FilmSets.Part(root, shop.Name + " sign", sign.ToMesh(shop.Name + " sign"), FilmSets.Glow(glow, shop.Sign * 0.1f, shop.Sign), false);

            // A row of bulbs along the sign's lower edge and the window light inside.
            var bulbs = new LightMesh();
            for (int i = 0; i <= 12; i++) bulbs.Add(new Vector3(-3f + i * 0.5f, 3.42f, -0.38f), shop.Sign, 0.06f, i / 12f, 0f, 1, false);
            FilmSets.Part(root, shop.Name + " bulbs", bulbs.ToMesh(shop.Name + " bulbs"), lights, false);
            FilmSets.Lamp(root, new Vector3(-1.4f, 2.2f, 1f), new Color(1f, 0.82f, 0.6f), 6f, 9f);
            Debug.Log("[FilmSets] " + shop.Name + ": " + bulbs.Count + " bulbs");
        }
    }
}
