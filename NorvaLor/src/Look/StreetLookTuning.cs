/*
 * Holds every adjustable number of the street's look as plain public fields. The class is
 * serializable, so the Unity inspector can show and save it, and the fields are grouped under
 * headers with tooltips. Colours are split into separate R, G and B floats in 0..1 sRGB. Most
 * other values are multipliers, angles in degrees, metres, shares in 0..1 or HDR brightnesses.
 * Defaults are set inline, or left at the language's zero where a field has no initializer. The
 * only method is Clone, so each number takes effect only where other code reads it.
 */
using System;
using UnityEngine;

namespace NorvaLor.Look
{
    /// <summary>
    /// The look's every number: sky, ambient and key light, street lamps, glow, falling
    /// snow, haze, the far city, windows, post, the rider's lights, the snow surface and the
    /// houses. Clone makes an independent copy.
    /// </summary>
    [Serializable]
    public class StreetLookTuning
    {
        // Mood -- which look this file is.
        [Header("Mood")]
        [Tooltip("Which mood this file is. In the panel's Light section, choosing one sets every number of the look (light and snow) to that mood's file: look.json (last light), or look.json then look.bluehour.json.")]
        public LookMood mood = LookMood.LastLight;

        // Sky.
        [Header("Sky")]
        [Tooltip("Multiplier on the whole sky and the haze colour (1 = as given below).")]
        public float skyBrightness = 1.10f;
        /// <summary>
        /// The zenith and horizon triples are the two ends of the sky gradient, and skyCurve sets
        /// how the mix between them runs with elevation.
        /// </summary>
        [Tooltip("0..1 sRGB, the sky straight up.")]
        public float skyZenithR = 0.22f;
        [Tooltip("0..1 sRGB, the sky straight up.")]
        public float skyZenithG = 0.35f;
        [Tooltip("0..1 sRGB, the sky straight up.")]
        public float skyZenithB = 0.62f;
        [Tooltip("0..1 sRGB, the sky at the horizon; the haze takes this colour, so the far street melts into the sky.")]
        public float skyHorizonR = 0.82f;
        [Tooltip("0..1 sRGB, the sky at the horizon; the haze takes this colour, so the far street melts into the sky.")]
        public float skyHorizonG = 0.70f;
        [Tooltip("0..1 sRGB, the sky at the horizon; the haze takes this colour, so the far street melts into the sky.")]
        public float skyHorizonB = 0.60f;
        /// <summary>
        /// With the default 0.6 at 30° elevation, sin(e) is 0.5 and 0.5^0.6 is about 0.66, so the
        /// sky is two thirds of the way to the zenith colour where a curve of 1 would give one
        /// half; at 90° any curve gives the full zenith colour.
        /// </summary>
        [Tooltip("Shape of the gradient from horizon to zenith: the share of the way at elevation e is sin(e)^curve (below 1: the blue comes down closer to the horizon).")]
        public float skyCurve = 0.6f;
        [Tooltip("0..1 sRGB, the faint warm band low in the sky at the downhill end.")]
        public float skyWarmR = 1.00f;
        [Tooltip("0..1 sRGB, the faint warm band low in the sky at the downhill end.")]
        public float skyWarmG = 0.62f;
        [Tooltip("0..1 sRGB, the faint warm band low in the sky at the downhill end.")]
        public float skyWarmB = 0.32f;
        /// <summary>
        /// The band's hue comes from the three skyWarm components above; this single value scales
        /// it from 0 (no band) to 1.
        /// </summary>
        [Tooltip("0..1, how strong the warm band is at its centre.")]
        public float skyWarm = 0.80f;
        /// <summary>
        /// Both angles are measured from the horizon. With a spread of 100 the band fades over 100°
        /// on each side of +z, so it reaches well past the downhill half of the sky before it is
        /// gone.
        /// </summary>
        [Tooltip("deg above the horizon of the warm band's centre, and its half-height (it is 0 at the horizon itself, so the haze has no seam).")]
        public float skyWarmHeight = 4.0f;
        [Tooltip("deg above the horizon of the warm band's centre, and its half-height (it is 0 at the horizon itself, so the haze has no seam).")]
        public float skyWarmWidth = 10.0f;
        [Tooltip("deg either side of straight down the hill (+z) over which the warm band fades out.")]
        public float skyWarmSpread = 100.0f;

        // Ambient (the trilight: sky / equator / ground, i.e. above / either side / below).
        [Header("Ambient")]
        [Tooltip("0..1 sRGB, the ambient light from above, from the sides, from below (trilight).")]
        public float ambientSkyR = 0.36f;
        /// <summary>
        /// The three trilight triples are scaled together by ambientIntensity and are greyed or
        /// pushed bluer by shadeBlue. Their ratios therefore set the hue of the shade, while those
        /// two fields set its strength and saturation.
        /// </summary>
        [Header("Ambient")]
        [Tooltip("0..1 sRGB, the ambient light from above, from the sides, from below (trilight).")]
        public float ambientSkyG = 0.46f;
        [Header("Ambient")]
        [Tooltip("0..1 sRGB, the ambient light from above, from the sides, from below (trilight).")]
        public float ambientSkyB = 0.70f;
        [Tooltip("0..1 sRGB.")]
        public float ambientEquatorR = 0.40f;
        [Tooltip("0..1 sRGB.")]
        public float ambientEquatorG = 0.38f;
        [Tooltip("0..1 sRGB.")]
        public float ambientEquatorB = 0.40f;
        /// <summary>
        /// By default the ground triple is the darkest, at about 0.22 against 0.36 to 0.70 for the
        /// sky, so surfaces facing down read darker than those facing up.
        /// </summary>
        [Tooltip("0..1 sRGB.")]
        public float ambientGroundR = 0.24f;
        [Tooltip("0..1 sRGB.")]
        public float ambientGroundG = 0.21f;
        [Tooltip("0..1 sRGB.")]
        public float ambientGroundB = 0.22f;
        /// <summary>
        /// At 0.92 every ambient component is cut by 8 %; for example, ambientSkyB goes from 0.70 ×
        /// 0.92 to about 0.64.
        /// </summary>
        [Tooltip("Multiplier on the three ambient colours (1 = as given).")]
        public float ambientIntensity = 0.92f;
        /// <summary>
        /// Blends between a grey of equal brightness (0) and the given colours (1). At 0.6, 60 % of
        /// the ambient's colour is kept; values above 1 push past the given hue.
        /// </summary>
        [Tooltip("How blue the shade is: 1 = the ambient colours as given, 0 = the same brightness in grey, above 1 = bluer.")]
        public float shadeBlue = 0.6f;

        // Key light -- the directional: the low warm sun of last light; in blue hour the same
        // light is the weak cool side of the sky.
        [Header("Key light")]
        [Tooltip("0..1 sRGB, the directional light: the low warm sun in last light, the weak cool side of the sky in blue hour (form for the kicker and ramps, the long shadows, the rider's shadow).")]
        public float keyR = 1.00f;
        /// <summary>
        /// The default triple of 1.00, 0.66, 0.40 is the warm key of last light; the same three
        /// fields hold the cool, weak side of the sky when a blue-hour set of values is in place.
        /// </summary>
        [Header("Key light")]
        [Tooltip("0..1 sRGB, the directional light: the low warm sun in last light, the weak cool side of the sky in blue hour (form for the kicker and ramps, the long shadows, the rider's shadow).")]
        public float keyG = 0.66f;
        [Header("Key light")]
        [Tooltip("0..1 sRGB, the directional light: the low warm sun in last light, the weak cool side of the sky in blue hour (form for the kicker and ramps, the long shadows, the rider's shadow).")]
        public float keyB = 0.40f;
        [Tooltip("Its intensity.")]
        public float keyIntensity = 2.30f;
        /// <summary>
        /// A pitch of 9 tilts the light only 9° below horizontal, which gives the long shadows. A
        /// yaw of 165 turns it 15° short of pointing straight up the hill, so it shines from the
        /// downhill end, where the warm sky band sits.
        /// </summary>
        [Tooltip("deg, its height above the horizon and its direction (Euler x and y; y = 0 shines down the hill).")]
        public float keyPitch = 9.0f;
        [Tooltip("deg, its height above the horizon and its direction (Euler x and y; y = 0 shines down the hill).")]
        public float keyYaw = 165.0f;
        /// <summary>
        /// At 0.9, a shadow removes nine tenths of the key light; 0 would leave no visible shadow.
        /// </summary>
        [Tooltip("0..1, how dark its shadows are.")]
        public float keyShadowStrength = 0.9f;

        // Lamps -- a spot light pointing down from each lamp head, and the head's own glow.
        [Header("Street lamps")]
        [Tooltip("K, the lamps' colour temperature (lower = warmer; 3000 is a warm sodium-white street lamp).")]
        public float lampKelvin = 2800;
        /// <summary>
        /// With inverse-square falloff, a point twice as far from the head gets a quarter of the
        /// light; lampRange below bounds how far it reaches at all.
        /// </summary>
        [Tooltip("Each lamp's intensity (a spot light pointing down from the head; light falls off with the square of the distance).")]
        public float lampIntensity = 22;
        [Tooltip("m, how far each lamp's light reaches.")]
        public float lampRange = 22;
        /// <summary>
        /// A full width of 120° is a 60° half-angle from straight down, so for a head h metres up
        /// the pool's outer edge lies about h × tan 60° ≈ 1.73 h out. With lampSoftEdge at 0.5, the
        /// outer half of that cone is a fade.
        /// </summary>
        [Tooltip("deg, the full width of the lamp's cone (the pool's outer edge).")]
        public float lampConeAngle = 120;
        [Tooltip("0..1, the share of the cone over which the pool's edge fades (0 = a hard edge).")]
        public float lampSoftEdge = 0.5f;
        /// <summary>
        /// Scales only the head's emission, which is separate from the spot light, so it changes
        /// how bright the lamp looks without changing the pool on the snow.
        /// </summary>
        [Tooltip("Multiplier on the glowing head's own brightness (its emission; 1 = as built: 6 / 4.4 / 2.4).")]
        public float lampHeadGlow = 1;

        // Glow -- a soft halo round each lamp head, bigger at a distance.
        [Header("Glow in the air")]
        [Tooltip("0..1, the brightness of the soft glow round each lamp head.")]
        public float glowStrength = 0.25f;
        /// <summary>
        /// Read together, the diameter is glowSize + glowGrowth × distance, capped at glowMaxSize.
        /// With 2.2 m and 0.035 m per metre, a lamp 100 m away gets 5.7 m, and the 7 m cap is
        /// reached at about 137 m.
        /// </summary>
        [Tooltip("m, the glow's diameter round a near lamp.")]
        public float glowSize = 2.2f;
        [Tooltip("m of diameter added per m of distance from the camera (far lamps spread into the haze).")]
        public float glowGrowth = 0.035f;
        [Tooltip("m, the largest the glow gets.")]
        public float glowMaxSize = 7.0f;

        // Falling snow: the flakes' own glow, and their response to the lamps.
        [Header("Falling snow")]
        [Tooltip("Gain on the light the falling flakes take (a flake in a lamp's cone is lit by it).")]
        public float flakeLight = 1.0f;
        /// <summary>
        /// This is the floor that keeps flakes visible outside every cone; flakeLight scales what
        /// the lamps add on top, so setting that to 0 leaves only this faint self-brightness.
        /// </summary>
        [Tooltip("0..1, the flakes' own faint brightness, so they still show away from the lamps.")]
        public float flakeGlow = 0.12f;

        // Haze.
        [Header("Haze")]
        [Tooltip("Density of the haze (exponential squared fog); 0.0105 before this pass.")]
        public float hazeDensity = 0.010f;

        // A city across the valley, on the far hillside beyond the downhill end of the street.
        [Header("City across the valley")]
        [Tooltip("The far city beyond the bottom of the street: on or off.")]
        public bool skyline = true;
        /// <summary>
        /// At 0 the city takes the sky's own colour and disappears even with skyline on; the
        /// skyline bool is what actually switches it off.
        /// </summary>
        [Tooltip("How strongly its buildings stand out from the sky (0 = the sky's own colour, 1 = as made: the nearest row a little darker than the haze, each further one paler).")]
        public float skylineStrength = 1;
        /// <summary>
        /// 0.12 lights roughly one window in eight.
        /// </summary>
        [Tooltip("0..1, the share of its windows lit (a few in last light, many in blue hour).")]
        public float skylineWindows = 0.12f;
        [Tooltip("Brightness of its lit windows (HDR; each further row dimmer).")]
        public float skylineWindowGlow = 1.6f;
        /// <summary>
        /// Scales the hillside's height: 1 puts the ridge about 260 m above the bottom of the
        /// street, and 0.5 about 130 m.
        /// </summary>
        [Tooltip("How high the far hillside stands (1 = as made: the ridge about 260 m over the bottom of the street).")]
        public float skylineHeight = 1;

        // Windows and street lamps.
        [Header("Windows")]
        [Tooltip("Multiplier on the lit windows' glow (1 = as built: 2.4 / 1.6 / 0.75).")]
        public float windowGlow = 0.55f;

        // Post.
        [Header("Post")]
        [Tooltip("EV, exposure after the light (makes up for the darker ambient).")]
        public float exposure = 0.05f;
        /// <summary>
        /// Only pixels brighter than bloomThreshold feed the bloom. At 1.0, lit snow stays clear
        /// while HDR lamp heads and windows glow, and bloomIntensity then scales that glow.
        /// </summary>
        [Tooltip("Bloom strength (lamps and windows glow; the threshold keeps it off the snow).")]
        public float bloomIntensity = 1.1f;
        [Tooltip("Bloom starts at this brightness (HDR, before tone mapping).")]
        public float bloomThreshold = 1.0f;
        [Tooltip("0..1, how far the bloom spreads.")]
        public float bloomScatter = 0.7f;
        /// <summary>
        /// 0 is neutral on the -100..100 range; the defaults add 10 to contrast and take 4 off
        /// saturation.
        /// </summary>
        [Tooltip("-100..100, contrast and saturation.")]
        public float contrast = 10;
        [Tooltip("-100..100, contrast and saturation.")]
        public float saturation = -4;
        /// <summary>
        /// By default the shadow tint is blue and the highlight tint is amber. splitStrength at 0.3
        /// applies them at 30 %.
        /// </summary>
        [Tooltip("0..1 sRGB, the tint of the shadows in the split toning.")]
        public float splitShadowR = 0.40f;
        [Tooltip("0..1 sRGB, the tint of the shadows in the split toning.")]
        public float splitShadowG = 0.46f;
        [Tooltip("0..1 sRGB, the tint of the shadows in the split toning.")]
        public float splitShadowB = 0.60f;
        [Tooltip("0..1 sRGB, the tint of the highlights.")]
        public float splitHighlightR = 0.66f;
        [Tooltip("0..1 sRGB, the tint of the highlights.")]
        public float splitHighlightG = 0.54f;
        [Tooltip("0..1 sRGB, the tint of the highlights.")]
        public float splitHighlightB = 0.36f;
        [Tooltip("0..1, the strength of the split toning (0 = off).")]
        public float splitStrength = 0.3f;
        /// <summary>
        /// Has no initializer, so it starts at 0, the middle of its range.
        /// </summary>
        [Tooltip("-100..100, where shadows end and highlights begin.")]
        public float splitBalance;
        [Tooltip("0..1, the darkening at the edges of the frame.")]
        public float vignette = 0.24f;

        // Rider: the rim and fill lights on the rendering layer only the rider is on.
        [Header("Rider")]
        [Tooltip("The rider's rim and fill lights (on the rendering layer only the rider is on); 2.0 and 1.7 before this pass.")]
        public float riderRim = 1.5f;
        /// <summary>
        /// The two rider-only intensities are separate scalars, and their hues come from the
        /// riderRim and riderFill triples below, so brightness and colour can be tuned apart.
        /// </summary>
        [Header("Rider")]
        [Tooltip("The rider's rim and fill lights (on the rendering layer only the rider is on); 2.0 and 1.7 before this pass.")]
        public float riderFill = 2.0f;
        [Tooltip("0..1 sRGB, the rim's colour: it comes from down the hill and outlines the rider against the snow (cool in both moods; as built: 0.70, 0.80, 1). In last light a warm rim on top of the low sun turned the charcoal brown and the olive orange.")]
        public float riderRimR = 0.7f;
        [Tooltip("0..1 sRGB, the rim's colour: it comes from down the hill and outlines the rider against the snow (cool in both moods; as built: 0.70, 0.80, 1). In last light a warm rim on top of the low sun turned the charcoal brown and the olive orange.")]
        public float riderRimG = 0.8f;
        [Tooltip("0..1 sRGB, the rim's colour: it comes from down the hill and outlines the rider against the snow (cool in both moods; as built: 0.70, 0.80, 1). In last light a warm rim on top of the low sun turned the charcoal brown and the olive orange.")]
        public float riderRimB = 1f;
        [Tooltip("0..1 sRGB, the fill's colour: it comes from the camera's side, the sky opposite the sun in last light (cool, so the low orange sun does not turn the olive mustard), warm-neutral in blue hour (as built: 1, 0.88, 0.75).")]
        public float riderFillR = 0.78f;
        [Tooltip("0..1 sRGB, the fill's colour: it comes from the camera's side, the sky opposite the sun in last light (cool, so the low orange sun does not turn the olive mustard), warm-neutral in blue hour (as built: 1, 0.88, 0.75).")]
        public float riderFillG = 0.86f;
        [Tooltip("0..1 sRGB, the fill's colour: it comes from the camera's side, the sky opposite the sun in last light (cool, so the low orange sun does not turn the olive mustard), warm-neutral in blue hour (as built: 1, 0.88, 0.75).")]
        public float riderFillB = 1f;

        // Snow surface.
        [Header("Snow surface")]
        [Tooltip("0..1 sRGB, the colour the snow's shade is pulled toward (at its own brightness).")]
        public float snowShadeR = 0.52f;
        /// <summary>
        /// snowShadeBlue sets how far the ambient on the snow moves toward this colour, kept at the
        /// snow's own brightness. At 0.45 the shade moves 45 % of the way from the ambient colour
        /// to this blue; at 0 this triple has no effect.
        /// </summary>
        [Header("Snow surface")]
        [Tooltip("0..1 sRGB, the colour the snow's shade is pulled toward (at its own brightness).")]
        public float snowShadeG = 0.66f;
        [Header("Snow surface")]
        [Tooltip("0..1 sRGB, the colour the snow's shade is pulled toward (at its own brightness).")]
        public float snowShadeB = 1f;
        [Tooltip("0..1, how far the ambient light on the snow is pulled toward the shade colour (0 = the ambient as it is).")]
        public float snowShadeBlue = 0.45f;
        /// <summary>
        /// At 0, occlusion only darkens; at 0.6, occluded corners also turn toward blue.
        /// </summary>
        [Tooltip("0..1, occlusion in corners and under things reads as deeper blue (0 = plain darkening).")]
        public float snowOcclusionBlue = 0.6f;
        /// <summary>
        /// snowWrap and snowShadowEdge both let the blue channel reach past the red at a boundary,
        /// one at the edge of the lit form and one at a shadow's edge, which gives the cool fringe.
        /// </summary>
        [Tooltip("0..1, the soft cool edge: how much further the blue of a light wraps round the snow's form than its red.")]
        public float snowWrap = 0.2f;
        [Tooltip("0..1, how much more blue than red a shadow's soft edge keeps.")]
        public float snowShadowEdge = 0.25f;
        [Tooltip("Looking across the snow toward a light, how much the snow between brightens (forward scatter).")]
        public float snowForward = 0.1f;
        [Tooltip("Brightness of the glints (a crystal facet flashing a light at the eye).")]
        public float glintAmount = 12f;
        /// <summary>
        /// Scaled against a 982-line picture, so at 1080 lines a cell is about 2.5 × 1080 / 982 ≈
        /// 2.75 pixels, and at 491 lines it is 1.25.
        /// </summary>
        [Tooltip("Pixels of a 982-line picture (scaled by the picture's height), the size of a glint's cell on the screen (the cells follow the pixel's footprint on the snow).")]
        public float glintSize = 2.5f;
        /// <summary>
        /// At 0.45, a little under half the cells hold a crystal; at 0, no cell can glint.
        /// </summary>
        [Tooltip("0..1, the share of cells that hold a crystal.")]
        public float glintDensity = 0.45f;
        /// <summary>
        /// With 30 m, the fade runs from 15 m out to 30 m, and no glint shows beyond that.
        /// </summary>
        [Tooltip("m, where the glints have faded out (they start fading at half of it).")]
        public float glintDistance = 30f;
        /// <summary>
        /// Because it acts on normals only, it changes shading without moving any surface.
        /// </summary>
        [Tooltip("Slope of the soft undulation (0.5 to 3 m), as normals only.")]
        public float undulation = 0.2f;
        /// <summary>
        /// At 24 m, the largest bumps are 6 m across.
        /// </summary>
        [Tooltip("m, the tile of the undulation (its largest bumps are a quarter of it).")]
        public float undulationTile = 24f;
        /// <summary>
        /// Has no initializer, so the fine grain is 0 and off by default.
        /// </summary>
        [Tooltip("Slope of the fine grain (centimetres), as normals only.")]
        public float grain;
        [Tooltip("m, the tile of the grain.")]
        public float grainTile = 0.6f;
        /// <summary>
        /// 0.016 m is a 1.6 cm rut, expressed as the slope of its walls.
        /// </summary>
        [Tooltip("m, the depth of the tyre ruts (as the slope of their walls).")]
        public float rutDepth = 0.016f;
        [Tooltip("Strength of the sheen on packed snow and the ruts, which stretches a light's reflection along them.")]
        public float rutSheen = 1.0f;
        /// <summary>
        /// At 4, roughness along the ruts is four times that across them, so a light's reflection
        /// smears along the rut.
        /// </summary>
        [Tooltip("How far the sheen stretches along the ruts (roughness along over across).")]
        public float rutStretch = 4f;
        [Tooltip("0..1, smoothness of packed snow (the ruts, scraped patches).")]
        public float packedSmoothness = 0.5f;

        // Houses.
        [Header("Houses")]
        [Tooltip("0..1, how far the walls, trim and roofs are tinted from the seller's grey paint toward the palette.")]
        public float housePastel = 0.9f;
        [Tooltip("0..1, the share of houses with their lights on.")]
        public float houseLitShare = 0.45f;
        /// <summary>
        /// With houseLitShare at 0.45 and this at 0.55, roughly a quarter of all floors are lit, a
        /// little more once the one floor that is always on in a lit house is counted.
        /// </summary>
        [Tooltip("0..1, the share of floors lit in a house with its lights on (at least one floor always is).")]
        public float houseFloorShare = 0.55f;
        [Tooltip("The thin dusting of snow the shader draws where no cap lies (sills, treads, mouldings, ledges, the foundations' tops): 1 = as built, 0 = none, above 1 reaches a little steeper. The roofs, porch and bay tops and the cars' roofs, bonnets and boots carry caps of snow (their own meshes, not this).")]
        public float houseSnow = 1;

        // Glass and interiors.
        [Tooltip("Brightness of a lit pane at window glow 1 (the Light section's window glow multiplies it).")]
        public float houseWindowBright = 2.6f;
        /// <summary>
        /// A near-white, slightly cool tint: the room behind loses about 10 % of its red and 4 to 5
        /// % of its green and blue.
        /// </summary>
        [Tooltip("0..1 sRGB, the glass's tint over the room seen through it.")]
        public float glassTintR = 0.90f;
        [Tooltip("0..1 sRGB, the glass's tint over the room seen through it.")]
        public float glassTintG = 0.95f;
        [Tooltip("0..1 sRGB, the glass's tint over the room seen through it.")]
        public float glassTintB = 0.96f;
        /// <summary>
        /// Multiplies the angle-dependent reflection, so at 1.3 a pane seen straight on reflects
        /// about 5.2 % instead of 4 %.
        /// </summary>
        [Tooltip("How strongly the glass reflects the sky (1 = clear glass; the reflection is 4 % looking straight at it, nearly all at a grazing look).")]
        public float glassReflection = 1.3f;
        [Tooltip("How much of the low sun a pane catches where the sun shines on it (a warm sheen about the sun's mirror direction).")]
        public float glassSunCatch = 0.6f;
        /// <summary>
        /// 0 gives black rooms behind unlit panes; the default 2.2 is described as reading about
        /// two thirds as bright as a shaded wall.
        /// </summary>
        [Tooltip("Brightness of the rooms behind unlit panes (the daylight that comes in through the glass; 0 = black rooms; 2.2 reads about two thirds of a shaded wall).")]
        public float roomBrightness = 2.2f;
        /// <summary>
        /// At 0.35 and 0.15, roughly one window in three has a curtain and about one in seven has a
        /// lamp.
        /// </summary>
        [Tooltip("0..1, the share of windows with a pale curtain drawn across part of them.")]
        public float roomCurtainShare = 0.35f;
        [Tooltip("0..1, the share of windows with a faint lamp far inside (a warm pool on the back wall, seen with depth).")]
        public float roomLampShare = 0.15f;
        /// <summary>
        /// 0.18 is well under bloomThreshold's default of 1.0, so these faint lamps do not bloom
        /// unless the threshold drops below them.
        /// </summary>
        [Tooltip("Brightness of that faint lamp (HDR, linear).")]
        public float roomLampBright = 0.18f;

        // Colour palettes (sRGB 0..1): the houses' walls, trim, roofs.
        [Tooltip("0..1 sRGB, the twelve wall colours of the street, as on the real streets: cream, butter yellow, sage, dusty blue, pink, lavender grey, mint, terracotta, white, peach, powder teal, slate blue.")]
        public float wall1R = 0.93f;  // cream
        /// <summary>
        /// Each of the twelve wall colours is three floats named wallNR, wallNG and wallNB, with N
        /// from 1 to 12. Only wall 1 carries the tooltip; walls 2 to 12 are declared one triple per
        /// line.
        /// </summary>
        [Tooltip("0..1 sRGB, the twelve wall colours of the street, as on the real streets: cream, butter yellow, sage, dusty blue, pink, lavender grey, mint, terracotta, white, peach, powder teal, slate blue.")]
        public float wall1G = 0.86f;
        [Tooltip("0..1 sRGB, the twelve wall colours of the street, as on the real streets: cream, butter yellow, sage, dusty blue, pink, lavender grey, mint, terracotta, white, peach, powder teal, slate blue.")]
        public float wall1B = 0.70f;
        public float wall2R = 0.95f, wall2G = 0.84f, wall2B = 0.50f;  // butter yellow
        public float wall3R = 0.66f, wall3G = 0.74f, wall3B = 0.58f;  // sage
        public float wall4R = 0.55f, wall4G = 0.67f, wall4B = 0.80f;  // dusty blue
        public float wall5R = 0.94f, wall5G = 0.68f, wall5B = 0.70f;  // pink
        public float wall6R = 0.72f, wall6G = 0.68f, wall6B = 0.80f;  // lavender grey
        public float wall7R = 0.64f, wall7G = 0.84f, wall7B = 0.72f;  // mint
        public float wall8R = 0.80f, wall8G = 0.49f, wall8B = 0.37f;  // terracotta
        public float wall9R = 0.95f, wall9G = 0.94f, wall9B = 0.90f;  // white
        public float wall10R = 0.97f, wall10G = 0.75f, wall10B = 0.58f;  // peach
        public float wall11R = 0.54f, wall11G = 0.76f, wall11B = 0.78f;  // powder teal
        public float wall12R = 0.46f, wall12G = 0.53f, wall12B = 0.67f;  // slate blue
        /// <summary>
        /// Trim follows the same naming, with trim1 to trim3 as three triples.
        /// </summary>
        [Tooltip("0..1 sRGB, the three trim colours: white, cream, dark.")]
        public float trim1R = 0.96f;  // white
        [Tooltip("0..1 sRGB, the three trim colours: white, cream, dark.")]
        public float trim1G = 0.95f;
        [Tooltip("0..1 sRGB, the three trim colours: white, cream, dark.")]
        public float trim1B = 0.92f;
        public float trim2R = 0.93f, trim2G = 0.87f, trim2B = 0.72f;  // cream
        public float trim3R = 0.22f, trim3G = 0.24f, trim3B = 0.28f;  // dark
        /// <summary>
        /// Roofs have two triples, roof1 and roof2, named the same way.
        /// </summary>
        [Tooltip("0..1 sRGB, the two roof colours: grey slate, brick red.")]
        public float roof1R = 0.40f;  // grey slate
        [Tooltip("0..1 sRGB, the two roof colours: grey slate, brick red.")]
        public float roof1G = 0.41f;
        [Tooltip("0..1 sRGB, the two roof colours: grey slate, brick red.")]
        public float roof1B = 0.44f;
        public float roof2R = 0.52f, roof2G = 0.27f, roof2B = 0.21f;  // brick red

        /// <summary>
        /// MemberwiseClone copies every field at once, so a field added later is copied with no
        /// change here. A field of reference type would be shared rather than duplicated.
        /// </summary>
        public StreetLookTuning Clone() => (StreetLookTuning)MemberwiseClone();
    }
}
