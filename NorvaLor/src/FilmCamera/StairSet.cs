/*
 * Builds a snowy stone stairway film set under the given root: a flight of treads with landings, a
 * cheek wall, retaining walls, an optional wall tag with a lamp, a street sign and a two-headed
 * work light. Each piece is gathered in a SolidMesh and handed to FilmSets.Part with a material
 * from FilmSets.Surface, Tint or Glow. The local Nose function sets every height, so all parts
 * follow one slope. Glow points from both lamps collect in one LightMesh that is emitted last,
 * after every piece that adds to it.
 */
using UnityEngine;
namespace NorvaLor.FilmCamera {
    public static class StairSet {
        /// <summary>
        /// Steps is how many treads split the slope; Below drops the whole stair line under the
        /// straight line from RailTop to RailFoot.
        /// </summary>
        const int Steps = 20; const float Below = 0.47f;
        static readonly Vector3 RailTop = new Vector3(0.26f, 0.52f, 0f);
        static readonly Vector3 RailFoot = new Vector3(0f, -1.53f, 12.33f);
        public static void Build(Transform root, Material lit, Material glow, Material lights) {
            var lib = FilmSets.Lib;
            var stone = FilmSets.Surface(lit, lib ? lib.granite : null, lib ? lib.graniteNormal : null, new Color(0.62f,0.61f,0.6f),0.25f,default,0.6f);
            var stone2 = FilmSets.Surface(lit, lib ? lib.granite : null, lib ? lib.graniteNormal : null, new Color(0.42f,0.41f,0.42f),0.35f,default,1f);
            var plaster = FilmSets.Surface(lit, lib ? lib.plaster : null, lib ? lib.plasterNormal : null, new Color(0.55f,0.5f,0.45f),0.12f,default,1f);
            var snow = FilmSets.Tint(lit, new Color(0.9f,0.92f,0.96f),0.3f,0f);
            var dark = FilmSets.Tint(lit, new Color(0.05f,0.05f,0.06f),0.4f,0.6f);
            var lamp = new LightMesh();
            var brass = FilmSets.Tint(lit, new Color(0.85f,0.62f,0.05f),0.45f,0.2f);
            float xR = -0.35f, xL = -2.85f;
            float run = RailFoot.z - RailTop.z;
            // Top rail and foot: the nose drops from the top rail down to the foot.
            float Nose(float z) { return Mathf.Lerp(RailTop.y, RailFoot.y, z / run) - Below; }
            // run is 12.33, so each tread is 0.6165 deep along z. Nose(0) is 0.05 and Nose(run) is
            // -2.0, a drop of 0.1025 per tread; Mathf.Lerp clamps its t, so z outside 0..run keeps
            // the end heights.
            float rise = run / Steps;
            var treads = new SolidMesh(); var snowTop = new SolidMesh();
            for (int s = 0; s < Steps; s++) {
                float z0 = s*rise, z1 = z0+rise;
                // y1 equals y0, so each tread is a flat slab 1.6 deep topped at its front-edge
                // height; the drop to the next slab forms the riser, and the 0.02 overlap along z
                // closes the seam.
                float y0 = Nose(z0), y1 = y0;
                treads.Box(new Vector3(xL,y1-1.6f,z0), new Vector3(xR,y1,z1+0.02f));
                // A nosing strip straddles each tread's front edge, reaching 0.04 below and 0.005
                // above the tread top.
                treads.Box(new Vector3(xL,y0-0.04f,z0-0.03f), new Vector3(xR,y1+0.005f,z0+0.05f));
                // Snow is inset from the sides and front, 0.035 thick plus a FilmSets.Hash amount
                // that differs per step.
                snowTop.Box(new Vector3(xL+0.12f,y1,z0+0.12f), new Vector3(xR-0.18f,y0+0.035f+0.02f*FilmSets.Hash(s,3),z1-0.02f));
            }
            // Landings at the top and at the foot.
            treads.Box(new Vector3(xL,Nose(0)-1.6f,-3.5f), new Vector3(xR+0.3f,Nose(0),0));
            // The foot landing starts at run, 0.08 below the last nose, and runs 2.2 further; the
            // line above gives the top landing from z -3.5 to 0.
            treads.Box(new Vector3(xL,Nose(run)-1.6f,run), new Vector3(xR+0.3f,Nose(run)-0.08f,run+2.2f));
            FilmSets.Part(root,"steps",treads.ToMeshUV("Stair steps",1.5f,1.5f),stone,true);
            // Cheek wall along the outer side of the steps.
            var cheek = new SolidMesh();
            // Running to Steps inclusive gives 21 segments, so the wall reaches one tread past the
            // foot; Mathf.Min holds that last height at Nose(run).
            for (int s = 0; s <= Steps; s++) {
                float z0 = s*rise, y1 = Nose(Mathf.Min(z0,run));
                cheek.Box(new Vector3(xL-0.45f,y1-1.6f,z0), new Vector3(xL,y1+0.75f,z0+rise+0.01f));
            }
            cheek.Box(new Vector3(xL-0.45f,Nose(0)-1.6f,-3.5f), new Vector3(xL,Nose(0)+0.75f,0));
            FilmSets.Part(root,"cheek wall",cheek.ToMeshUV("Stair cheek",1.5f,1.5f),stone2,true);
            var glaze=new SolidMesh();
            // Each cap sits on a cheek segment's top, 0.75 above the nose, overhangs it by 0.05 on
            // both sides and is 0.08 thick plus a Hash amount.
            for(int s=0;s<=Steps;s++){float z0=s*rise,y1=Nose(Mathf.Min(z0,run));glaze.Box(new Vector3(xL-0.5f,y1+0.75f,z0),new Vector3(xL+0.05f,y1+0.83f+0.03f*FilmSets.Hash(s,9),z0+rise+0.01f));}
            FilmSets.Part(root,"cheek snow",glaze.ToMesh("Stair cheek snow"),snow,true);
            FilmSets.Part(root,"tread snow",snowTop.ToMesh("Stair tread snow"),snow,true);
            // Retaining walls behind and beside the top landing.
            var wall=new SolidMesh();
            // The back wall stands 0.4 thick behind the top landing; the next box runs beside it
            // along z from -3.5 to 4.
            wall.Box(new Vector3(xL-6f,Nose(0)-1,-3.9f), new Vector3(xR+0.3f,Nose(0)+2.6f,-3.5f));
            wall.Box(new Vector3(xL-6f,Nose(0)-1,-3.5f), new Vector3(xL-0.45f,Nose(0)+2.6f,4));
            FilmSets.Part(root,"retaining wall",wall.ToMeshUV("Stair walls",2.5f,2.5f),plaster,true);
            if(lib && lib.keeperTag){
                // tz sits 0.006 in front of the back wall's face at -3.5, so the tag quad does not
                // share that plane.
                float tw=2.2f,th=1.1f,tx=-1.2f,ty=Nose(0)+1.25f,tz=-3.494f;
                var tag=new SolidMesh();tag.Quad(new Vector3(tx-tw*0.5f,ty-th*0.5f,tz),new Vector3(tx+tw*0.5f,ty-th*0.5f,tz),new Vector3(tx+tw*0.5f,ty+th*0.5f,tz),new Vector3(tx-tw*0.5f,ty+th*0.5f,tz));
                // Flip the texture horizontally so the tag reads the right way round.
                var mat=FilmSets.Surface(lit,lib.keeperTag,null,Color.white,0.15f);
                // Both offsets come from the quad's edges and the same tw and th given to
                // ToMeshUV; with tx -1.2 and tw 2.2 the u offset is -0.1/2.2.
                mat.SetTextureScale("_BaseMap",new Vector2(-1,1));mat.SetTextureOffset("_BaseMap",new Vector2((tx+tw*0.5f)/tw,-(ty-th*0.5f)/th));
                FilmSets.Part(root,"tag",tag.ToMeshUV("Stair tag",tw,th),mat,true);
                var pack=new SolidMesh();pack.Box(new Vector3(tx-0.18f,ty+th*0.5f+0.35f,-3.5f),new Vector3(tx+0.18f,ty+th*0.5f+0.6f,-3.25f));
                FilmSets.Part(root,"wall pack",pack.ToMesh("Stair wall pack"),dark,true);
                // The glow point is just under the wall pack's underside; the light sits 0.5 out
                // from the wall and aims 0.4 below the tag centre.
                lamp.Add(new Vector3(tx,ty+th*0.5f+0.33f,-3.33f),new Color(9f,5f,1.6f),0.12f);
                FilmSets.Lamp(root,new Vector3(tx,ty+th*0.5f+0.3f,-3f),new Color(1,0.62f,0.3f),5.0f,7,new Vector3(tx,ty-0.4f,-3.5f),100);
            }
            // Street sign on a pole beside the top landing.
            var pole=new Vector3(xR+0.6f,Nose(0),-2.6f);
            // The pole stands 0.6 past xR and 0.9 in front of the back wall.
            var polem=new SolidMesh();polem.Beam(pole,pole+Vector3.up*3.2f,0.07f);
            FilmSets.Part(root,"sign pole",polem.ToMesh("Stair sign pole"),dark,true);
            var sign=new SolidMesh();sign.Box(pole+new Vector3(-0.02f,2.85f,-0.05f),pole+new Vector3(0.02f,3.12f,1f));
            FilmSets.Part(root,"sign",sign.ToMesh("Stair sign"),FilmSets.Glow(glow,new Color(0.05f,0.35f,0.18f),new Color(0.01f,0.05f,0.03f),0.5f),false);
            for(int f=-1;f<=1;f+=2){
                var w=new GameObject("sign words");w.transform.SetParent(root,false);
                // The 0.03 x offset puts each text just outside the sign's 0.02 half-thickness,
                // and the ±90 turn about y faces it out from its side; z Below is near the middle
                // of the sign's -0.05 to 1 span.
                w.transform.localPosition=pole+new Vector3(f*0.03f,2.985f,f>0?Below:Below);
                w.transform.localRotation=Quaternion.Euler(0,f>0?-90:90,0);
                var tm=w.AddComponent<TextMesh>();tm.text="FILLMORE ST";tm.font=Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
                tm.fontSize=64;tm.characterSize=0.03f;tm.anchor=TextAnchor.MiddleCenter;tm.color=Color.white;
                w.GetComponent<MeshRenderer>().sharedMaterial=tm.font.material;
            }
            // Work light on a tripod beside the steps.
            var lampAt=new Vector3(xL+0.8f,Nose(0),-1.2f);
            var tripod=new SolidMesh();
            // Three legs, 2π/3 apart from 0.4 radians, meet 1.2 up from a 0.65 radius ring; the
            // mast then rises to 2.3.
            for(int i=0;i<3;i++){float a=i*Mathf.PI*2/3+0.4f;tripod.Beam(lampAt+new Vector3(Mathf.Cos(a)*0.65f,0,Mathf.Sin(a)*0.65f),lampAt+Vector3.up*1.2f,0.035f);}
            tripod.Beam(lampAt+Vector3.up*1.2f,lampAt+Vector3.up*2.3f,0.045f);
            FilmSets.Part(root,"lamp tripod",tripod.ToMesh("Work lamp tripod"),dark,true);
            // Each head is a bulb in a reflector whose mouth faces down the steps.
            var heads=new SolidMesh();
            // The target lies at 55 percent of run along z, at height Nose(run*0.5), which is
            // -0.975.
            var lampTarget=new Vector3(-1.2f,Nose(run*0.5f),run*0.55f);
            heads.Box(lampAt+new Vector3(-0.42f,2.28f,-0.03f),lampAt+new Vector3(0.42f,2.34f,0.03f));
            foreach(float side in new[]{-0.26f,0.26f}){
                var at=lampAt+new Vector3(side,2.45f,0);var dir=(lampTarget-at).normalized;
                // +z of each reflector = emission axis toward the target.
                var rot=Quaternion.LookRotation(dir);AddBoxRot(heads,at,new Vector3(0.30f,0.24f,0.12f),rot);
                // The glow point sits 0.07 along dir, just past the reflector face at half its
                // 0.12 depth; only the negative side passes true as Lamp's last argument.
                lamp.Add(at+dir*0.07f,new Color(14f,12f,9f),0.16f);
                FilmSets.Lamp(root,at+dir*0.1f,new Color(1f,0.88f,0.7f),18f,30,lampTarget,70,side<0);
            }
            FilmSets.Part(root,"lamp heads",heads.ToMesh("Work lamp heads"),brass,true);
            // Copying the lights material keeps the _WaterY change on this glow mesh alone.
            var lm=new Material(lights);
            lm.SetFloat("_WaterY", -1000f);
            FilmSets.Part(root,"lamp glow",lamp.ToMesh("Work lamp glow",6),lm,false);
            // The cable leaves the mast 2 up, drops near the tripod base and ends 0.1 in front of
            // the back wall.
            var cord=new SolidMesh();cord.Tube(new[]{lampAt+Vector3.up*2,lampAt+new Vector3(0.1f,0.05f,0.2f),lampAt+new Vector3(-1.5f,0.03f,-1.6f),new Vector3(xL-0.3f,Nose(0)+0.03f,-3.4f)},0.012f,6);
            FilmSets.Part(root,"lamp cable",cord.ToMesh("Work lamp cable"),dark,true);
        }
        /// <summary>
        /// Adds a box of size s centred at c and turned by q, where SolidMesh.Box is called with
        /// two corners.
        /// </summary>
        static void AddBoxRot(SolidMesh m, Vector3 c, Vector3 s, Quaternion q) {
            // hx, hy and hz are rotated half-extents; P(a,b,d) picks the corner with those signs,
            // so the Quads below are the +z, -z, +x, -x, +y and -y faces in turn.
            var hx=q*new Vector3(s.x*0.5f,0,0);var hy=q*new Vector3(0,s.y*0.5f,0);var hz=q*new Vector3(0,0,s.z*0.5f);
            Vector3 P(float a,float b,float d)=>c+hx*a+hy*b+hz*d;
            m.Quad(P(-1,-1,1),P(1,-1,1),P(1,1,1),P(-1,1,1));m.Quad(P(1,-1,-1),P(-1,-1,-1),P(-1,1,-1),P(1,1,-1));
            m.Quad(P(1,-1,1),P(1,-1,-1),P(1,1,-1),P(1,1,1));m.Quad(P(-1,-1,-1),P(-1,-1,1),P(-1,1,1),P(-1,1,-1));
            m.Quad(P(-1,1,1),P(1,1,1),P(1,1,-1),P(-1,1,-1));m.Quad(P(-1,-1,-1),P(1,-1,-1),P(1,-1,1),P(-1,-1,1));
        }
    }
}
