/*
 * Draws a PanelList of rectangles, outlines, arrows, icon masks and text labels in two ways. Paint
 * issues immediate-mode GL calls into a render target, using one cached material whose main
 * texture is swapped for icons. PaintGui redraws the same items through IMGUI, with a baked
 * triangle texture and a GUIStyle. OntoStill copies a still into a temporary render target, calls
 * Paint on it, and reads the pixels back. Colours are converted to linear when the project uses
 * linear colour space, and icon masks are cached by key for both paths.
 */
using UnityEngine;
using UnityEngine.Rendering;
using System.Collections.Generic;
using Rect = UnityEngine.Rect;

namespace NorvaLor.Online {
  // Paints a PanelList into a render target, over a still, or through OnGUI.
  public static class PanelPainter {
    static Material blocks;
    static Texture2D white;
    static GUIStyle style;
    /// <summary>
    /// Tries three built-in shaders in turn and caches the first material it can make. Returns null
    /// if none is found, and Paint then draws nothing.
    /// </summary>
    static Material Blocks () {
      if (blocks != null) return blocks;
      Shader sh = Shader.Find ("UI/Default");
      if (sh == null) sh = Shader.Find ("Sprites/Default");
      if (sh == null) sh = Shader.Find ("Hidden/Internal-Colored");
      if (sh == null) return null;
      blocks = new Material (sh) {
        hideFlags = HideFlags.HideAndDontSave,
        mainTexture = Texture2D.whiteTexture
      };
      return blocks;
    }
    /// <summary>
    /// In a linear-colour project, the sRGB item colour is converted so that it displays as
    /// authored.
    /// </summary>
    static Color C (Color32 c) {
      return QualitySettings.activeColorSpace != ColorSpace.Linear ? (Color)c : ((Color)c).linear;
    }

    public static void Paint (RenderTexture rt, PanelList list) {
      if (rt == null || list == null || list.Items.Count == 0) return;
      PanelFont font = PanelFont.Get ();
      Material mat = Blocks ();
      if (font == null || mat == null) return;
      // Every label's text is requested from the font at its pixel size, twice over, before any
      // drawing starts; Text skips any character the font cannot report.
      for (int pass = 0; pass < 2; pass++)
        foreach (PanelItem it in list.Items)
          if (it.Kind == PanelKind.Label) font.Request (it.Text, it.Px);

      RenderTexture old = RenderTexture.active;
      RenderTexture.active = rt;
      GL.PushMatrix ();
      // Puts the origin at the top-left with y running down, in target pixels, so item rects map
      // straight onto the render target.
      GL.LoadPixelMatrix (0, rt.width, rt.height, 0);
      // The finally block restores the GL matrix and the caller's active target even if an item
      // throws.
      try {
        // Items draw in list order, so later items cover earlier ones.
        foreach (PanelItem it in list.Items) {
          if (it.Kind == PanelKind.Panel) { mat.SetPass (0); Quad (it.R, C (it.Colour)); }
          else if (it.Kind == PanelKind.Outline) {
            mat.SetPass (0);
            Color col = C (it.Colour);
            Rect r = it.R;
            float t = it.Line;
            // The top and bottom bars span the full width, and the side bars are inset by t at
            // both ends, so no corner is painted twice. With r=(10,20,100,50) and t=2 the bars are
            // (10,20,100,2), (10,68,100,2), (10,22,2,46) and (108,22,2,46).
            Quad (new Rect (r.x, r.y, r.width, t), col);
            Quad (new Rect (r.x, r.yMax - t, r.width, t), col);
            Quad (new Rect (r.x, r.y + t, t, r.height - 2f * t), col);
            Quad (new Rect (r.xMax - t, r.y + t, t, r.height - 2f * t), col);
          } else if (it.Kind == PanelKind.Arrow) {
            mat.SetPass (0);
            Triangle (it.R, it.Turn, C (it.Colour));
          } else if (it.Kind == PanelKind.Icon) {
            // The texture must be set before SetPass, and it is reset to white afterwards so that
            // later quads and arrows sample plain white.
            mat.mainTexture = Mask (it);
            mat.SetPass (0);
            MaskQuad (it.R, C (it.Colour));
            mat.mainTexture = Texture2D.whiteTexture;
          } else Text (font.Font, it);
        }
      } finally {
        GL.PopMatrix ();
        RenderTexture.active = old;
      }
    }

    static readonly Dictionary<string, Texture2D> masks = new Dictionary<string, Texture2D> ();

    // R,G,B white and A the coverage, so the row's own colour still paints the icon
    public static Texture2D Mask (PanelItem it) {
      string key = PanelIcons.MaskKey (it);
      Texture2D cached;
      // A cached texture that Unity has destroyed compares equal to null, so it is rebuilt.
      if (masks.TryGetValue (key, out cached) && cached != null) return cached;
      int w = Mathf.Max (1, Mathf.RoundToInt (it.R.width));
      int h = Mathf.Max (1, Mathf.RoundToInt (it.R.height));
      float[] cov = PanelIcons.Coverage (it, w, h);
      Color32[] px = new Color32[w * h];
      // With h=4, coverage row 0 lands in texture row 3.
      for (int y = 0; y < h; y++)
        for (int x = 0; x < w; x++)
          // the coverage runs top row first, the texture bottom row first, so it goes in flipped
          px[(h - 1 - y) * w + x] = new Color32 (255, 255, 255,
            (byte) Mathf.RoundToInt (255f * cov[y * w + x]));
      // The final argument makes the texture linear, so alpha keeps the coverage value as
      // computed.
      Texture2D t = new Texture2D (w, h, TextureFormat.RGBA32, false, true) {
        hideFlags = HideFlags.HideAndDontSave
      };
      t.wrapMode = TextureWrapMode.Clamp;
      t.filterMode = FilterMode.Bilinear;
      t.SetPixels32 (px);
      t.Apply (false, false);
      // Once the cache holds more than 256 entries, it is emptied as a whole before the new mask
      // is added.
      if (masks.Count > 256) masks.Clear ();
      masks[key] = t;
      return t;
    }

    static void MaskQuad (Rect r, Color c) {
      GL.Begin (GL.QUADS);
      GL.Color (c);
      // V runs 1 at the top edge because the mask was stored flipped, so the coverage's top row
      // shows at the rect's top.
      GL.TexCoord2 (0f, 1f); GL.Vertex3 (r.xMin, r.yMin, 0f);
      GL.TexCoord2 (1f, 1f); GL.Vertex3 (r.xMax, r.yMin, 0f);
      GL.TexCoord2 (1f, 0f); GL.Vertex3 (r.xMax, r.yMax, 0f);
      GL.TexCoord2 (0f, 0f); GL.Vertex3 (r.xMin, r.yMax, 0f);
      GL.End ();
    }

    static void Quad (Rect r, Color c) {
      GL.Begin (GL.QUADS);
      GL.Color (c);
      GL.TexCoord2 (0f, 0f); GL.Vertex3 (r.xMin, r.yMin, 0f);
      GL.TexCoord2 (1f, 0f); GL.Vertex3 (r.xMax, r.yMin, 0f);
      GL.TexCoord2 (1f, 1f); GL.Vertex3 (r.xMax, r.yMax, 0f);
      GL.TexCoord2 (0f, 1f); GL.Vertex3 (r.xMin, r.yMax, 0f);
      GL.End ();
    }

    // the arrow's three corners placed in the rect, turned by the given degrees about its centre
    public static Vector2[] TrianglePoints (Rect r, float turn) {
      Vector2[] p = { new Vector2 (0.5f, 0.1f), new Vector2 (0.84f, 0.8f), new Vector2 (0.16f, 0.8f) };
      float a = turn * Mathf.Deg2Rad;
      float c = Mathf.Cos (a), s = Mathf.Sin (a);
      Vector2 o = r.center;
      for (int i = 0; i < 3; i++) {
        Vector2 d = new Vector2 (r.x + p[i].x * r.width, r.y + p[i].y * r.height) - o;
        p[i] = o + new Vector2 (d.x * c - d.y * s, d.x * s + d.y * c);
      }
      return p;
    }

    static void Triangle (Rect r, float turn, Color c) {
      Vector2[] p = TrianglePoints (r, turn);
      GL.Begin (GL.TRIANGLES);
      GL.Color (c);
      foreach (Vector2 v in p) {
        // Every vertex samples the middle of the white main texture, so only the vertex colour
        // shows.
        GL.TexCoord2 (0.5f, 0.5f);
        GL.Vertex3 (v.x, v.y, 0f);
      }
      GL.End ();
    }

    static void Text (Font f, PanelItem it) {
      f.material.SetPass (0);
      GL.Begin (GL.QUADS);
      GL.Color (C (it.Colour));
      float x = it.X;
      string s = it.Text;
      for (int i = 0; i < s.Length; i++) {
        CharacterInfo ci;
        // A character the font cannot report is skipped, and it does not move the pen.
        if (!f.GetCharacterInfo (s[i], out ci, it.Px, FontStyle.Normal)) continue;
        float x0 = x + ci.minX, x1 = x + ci.maxX;
        // Since y runs down, the glyph's top sits maxY above the baseline and its bottom sits minY
        // above it.
        float y0 = it.Baseline - ci.maxY, y1 = it.Baseline - ci.minY;
        GL.TexCoord (ci.uvTopLeft); GL.Vertex3 (x0, y0, 0f);
        GL.TexCoord (ci.uvTopRight); GL.Vertex3 (x1, y0, 0f);
        GL.TexCoord (ci.uvBottomRight); GL.Vertex3 (x1, y1, 0f);
        GL.TexCoord (ci.uvBottomLeft); GL.Vertex3 (x0, y1, 0f);
        x += ci.advance;
      }
      GL.End ();
    }

    // the still is blitted into an ARGB32 render target, painted over there and read back
    public static bool OntoStill (Texture2D still, PanelList list) {
      if (still == null || list == null || list.Items.Count == 0) return false;
      RenderTexture rt = RenderTexture.GetTemporary (still.width, still.height, 0,
        RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
      RenderTexture old = RenderTexture.active;
      try {
        // Uploads pending CPU-side changes so that the Blit copies the still's current pixels.
        still.Apply (false);
        Graphics.Blit (still, rt);
        Paint (rt, list);
        // Paint restores whichever target was active when it started, so rt is made active again
        // here because ReadPixels reads from the active target.
        RenderTexture.active = rt;
        // This writes only the texture's CPU copy; no Apply follows here.
        still.ReadPixels (new Rect (0, 0, still.width, still.height), 0, 0, false);
        return true;
      } catch (System.Exception e) {
        Debug.LogWarning ("[Online] the panel was not laid over the still: " + e.Message);
        return false;
      } finally {
        RenderTexture.active = old;
        RenderTexture.ReleaseTemporary (rt);
      }
    }

    static Texture2D triangle;
    /// <summary>
    /// Bakes the arrow shape once for the IMGUI path: a tip at 10% from the top and a base at 80%
    /// spanning 0.16 to 0.84, matching TrianglePoints at turn 0.
    /// </summary>
    static Texture2D TriangleTexture () {
      if (triangle != null) return triangle;
      Texture2D t = new Texture2D (64, 64, TextureFormat.RGBA32, false) {
        hideFlags = HideFlags.HideAndDontSave
      };
      t.wrapMode = TextureWrapMode.Clamp;
      t.filterMode = FilterMode.Bilinear;
      Texture2D q = t;
      Color32[] px = new Color32[64 * 64];
      for (int y = 0; y < 64; y++)
        for (int x = 0; x < 64; x++) {
          // Each pixel takes 4×4 samples. v measures from the top, so texture row 0, the bottom
          // row, tests v near 1. Alpha is 255*n/16, so 8 of 16 samples inside gives 127.
          int n = 0;
          for (int sy = 0; sy < 4; sy++)
            for (int sx = 0; sx < 4; sx++) {
              float u = (x + (sx + .5f) / 4f) / 64f;
              float v = 1f - (y + (sy + .5f) / 4f) / 64f;
              if (v < .1f || v > .8f) continue;
              // The half-width grows linearly from 0 at the tip to 0.34 at the base.
              float half = .34f * (v - .1f) / .7f;
              if (Mathf.Abs (u - .5f) <= half) n++;
            }
          px[y * 64 + x] = new Color32 (255, 255, 255, (byte) (255 * n / 16));
        }
      q.SetPixels32 (px);
      q.Apply ();
      triangle = q;
      return q;
    }

    /// <summary>
    /// Draws only on Repaint events and restores GUI.color afterwards. GUI.color tints every
    /// DrawTexture call here.
    /// </summary>
    public static void PaintGui (PanelList list) {
      if (list == null || list.Items.Count == 0 || Event.current == null ||
          Event.current.type != EventType.Repaint) return;
      PanelFont font = PanelFont.Get ();
      if (font == null) return;
      if (white == null) white = Texture2D.whiteTexture;
      if (style == null) style = new GUIStyle { font = font.Font,
        alignment = TextAnchor.UpperLeft, wordWrap = false, clipping = TextClipping.Overflow,
        padding = new RectOffset (), margin = new RectOffset (), richText = false };
      Color keep = GUI.color;
      foreach (PanelItem it in list.Items) {
        if (it.Kind == PanelKind.Panel) {
          GUI.color = C (it.Colour);
          GUI.DrawTexture (it.R, white);
        } else if (it.Kind == PanelKind.Outline) {
          GUI.color = C (it.Colour);
          Rect r = it.R;
          float t = it.Line;
          GUI.DrawTexture (new Rect (r.x, r.y, r.width, t), white);
          GUI.DrawTexture (new Rect (r.x, r.yMax - t, r.width, t), white);
          GUI.DrawTexture (new Rect (r.x, r.y + t, t, r.height - 2f * t), white);
          GUI.DrawTexture (new Rect (r.xMax - t, r.y + t, t, r.height - 2f * t), white);
        } else if (it.Kind == PanelKind.Arrow) {
          GUI.color = C (it.Colour);
          Matrix4x4 save = GUI.matrix;
          // Rotates the GUI matrix about the rect's centre; the saved matrix is put back so that
          // later items are not turned.
          GUIUtility.RotateAroundPivot (it.Turn, it.R.center);
          GUI.DrawTexture (it.R, TriangleTexture ());
          GUI.matrix = save;
        } else if (it.Kind == PanelKind.Icon) {
          // already white in the texture and clipped by it, see Mask
          GUI.color = C (it.Colour);
          GUI.DrawTexture (it.R, Mask (it));
        } else {
          // GUI.color is left white so the tint does not multiply the text colour set in the
          // style.
          GUI.color = Color.white;
          style.fontSize = it.Px;
          style.normal.textColor = C (it.Colour);
          // Scales the font's ascent to the label's pixel size. For example, ascent 16 at fontSize
          // 20 gives 24 at Px 30, and the label's top is placed that far above the baseline.
          float baseline = font.Font.ascent * it.Px / Mathf.Max (1, font.Font.fontSize);
          GUI.Label (new Rect (it.X, it.Baseline - baseline, it.Ink.width + 4f, it.Px * 2f), it.Text, style);
        }
      }
      GUI.color = keep;
    }
  }
}
