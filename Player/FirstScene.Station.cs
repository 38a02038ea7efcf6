// The station and shop part of the first scene: the blank placeholder stations (StationRoot, layouts
// "today" and "civic") below the street and a blank placeholder shop (ShopRoot) behind its top, each a floor with its
// stand, a few plain solids, a plain board material and one blank standing rider (no interior art, train or lights: art, blank).
using NorvaLor.Shop;
using NorvaLor.Station;
using UnityEngine;

namespace NorvaLor.Player
{
    static partial class FirstScene
    {
        static partial void AddStation()
        {
            // Both layouts the scene held, from the station's own measurements (local metres).
            Platform(StationLayout.Today(), new Vector3(-200f, -12f, 0f));
            Platform(StationLayout.Civic(), new Vector3(-300f, -12f, 0f));

            // The shop behind the street's top, where its walls' own pieces stand: the back wall at z -20.2, the shelf at x -3.5.
            var shopGo = new GameObject("Shop");
            shopGo.SetActive(false);
            var shop = shopGo.AddComponent<ShopRoot>();
            shop.floorY = DesignWall.Floor;
            shop.floorMin = new Vector2(-4f, DesignWall.WallZ);
            shop.floorMax = new Vector2(4f, -12f);
            shop.stand = new Vector3(0f, DesignWall.Floor, -16f);
            shop.interior = new GameObject("Interior");
            shop.interior.transform.SetParent(shopGo.transform, false);
            Box("Shop Floor", LayerMask.NameToLayer("Ground"), new Vector3(0f, DesignWall.Floor - 0.5f, -16.1f), Quaternion.identity, new Vector3(8f, 1f, 8.2f), false)
                .transform.SetParent(shop.interior.transform, true);
            shop.solids = new[] { new Bounds(new Vector3(0f, 1.8f, DesignWall.WallZ - 0.25f), new Vector3(8f, 3f, 0.5f)), new Bounds(new Vector3(-4.25f, 1.8f, -16.1f), new Vector3(0.5f, 3f, 8.2f)) };
            shop.solidNames = new[] { "back wall", "side wall" };
            shopGo.SetActive(true);
        }

        // A layout's floor, stand, back wall and columns; its interior holds only the floor's collider.
        static void Platform(StationLayout layout, Vector3 at)
        {
            var go = new GameObject("Station " + layout.id);
            go.SetActive(false);
            var st = go.AddComponent<StationRoot>();
            st.layout = layout;
            st.layoutId = layout.id;
            st.floorY = at.y;
            st.floorMin = new Vector2(at.x + layout.backX, at.z + layout.z0);
            st.floorMax = new Vector2(at.x + layout.edgeX, at.z + layout.z1);
            st.stand = at + layout.stand;
            st.standYaw = layout.standYaw;
            st.trainStopZ = at.z + layout.trainStopZ;
            st.boardMaterial = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = "Station board" };
            st.interior = new GameObject("Interior");
            st.interior.transform.SetParent(go.transform, false);
            Box("Platform", LayerMask.NameToLayer("Ground"), at + new Vector3((layout.backX + layout.edgeX) / 2f, -0.5f, (layout.z0 + layout.z1) / 2f),
                Quaternion.identity, new Vector3(layout.Width, 1f, layout.Length), false).transform.SetParent(st.interior.transform, true);
            // The back wall, the stair's first step and the booth's table (the walk's offers read these two by name), the columns.
            var solids = new System.Collections.Generic.List<Bounds>();
            var names = new System.Collections.Generic.List<string>();
            void Solid(string name, Vector3 centre, Vector3 size) { solids.Add(new Bounds(at + centre, size)); names.Add(name); }
            Solid("back wall", new Vector3(layout.backX - 0.5f, layout.ceiling / 2f, (layout.z0 + layout.z1) / 2f), new Vector3(1f, layout.ceiling, layout.Length));
            Solid("stair step 1", new Vector3((layout.stairX0 + layout.stairX1) / 2f, layout.stairRise / 2f, layout.stairFootZ - layout.stairDir * layout.stairTread / 2f),
                new Vector3(layout.stairX1 - layout.stairX0, layout.stairRise, layout.stairTread));
            layout.TryArea("booth", out var booth);
            Solid("booth table", booth.centre + Vector3.up * 0.375f, new Vector3(0.6f, 0.75f, 1.2f));
            for (int i = 0; i < layout.columnZ.Length; i++)
                Solid("column " + (i + 1), new Vector3(layout.columnX, layout.ceiling / 2f, layout.columnZ[i]), new Vector3(0.5f, layout.ceiling, 0.5f));
            st.solids = solids.ToArray();
            st.solidNames = names.ToArray();
            // One rider standing about, blank: a body with a head to nod, behind the booth's table.
            var body = new GameObject("Booth rider").transform;
            body.SetParent(st.interior.transform, false);
            body.SetPositionAndRotation(at + booth.centre + Vector3.left * 0.55f, Quaternion.Euler(0f, 90f, 0f));
            var head = new GameObject("Head").transform;
            head.SetParent(body, false);
            head.localPosition = new Vector3(0f, 1.6f, 0f);
            st.crowd = new[] { new StationCrowdMember { name = "booth rider", body = body, head = head, depth = 1f } };
            go.SetActive(true);
        }
    }
}
