using System;
using System.Globalization;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.RenderGraphModule;
using UnityEngine.Rendering.Universal;

namespace NorvaLor.Front {
/// <summary>
/// The sign-in screen's backdrop: the camera's picture, blurred and darkened, with the lettering
/// laid over the finished frame.
/// </summary>
public sealed class SignInBackdrop {
  public float Dark = 0.66f;

  static readonly int idDark = Shader.PropertyToID("_FrontDark");
  static readonly int idAlpha = Shader.PropertyToID("_FrontAlpha");

  Material blur;
  Material composite;
  static readonly int idTex = Shader.PropertyToID("_BadgeTex");
  static readonly int idRect = Shader.PropertyToID("_Rect");
  static readonly int idPic = Shader.PropertyToID("_Pic");
  static readonly int idFlip = Shader.PropertyToID("_FlipY");
  static readonly int idLogoAlpha = Shader.PropertyToID("_Alpha");

  Texture2D logo;
  Pass pass;
  LogoPass logoPass;
  Camera cam;
  bool hooked, failed;

  /// <summary>The lettering's own aspect ratio, for setting its box by.</summary>
  public float LogoAspect => logo != null
      ? (float)logo.width / Mathf.Max(1, logo.height) : 1567f / 1000f;

  /// <summary>How far the backdrop has faded in; at or below a hair above 0 nothing is drawn.</summary>
  public float Alpha;

  /// <summary>Where the lettering sits on the screen, in pixels, given the camera's pixel width
  /// and height.</summary>
  public Func<int, int, Rect> LogoRect;

  /// <summary>
  /// Builds the render-graph passes once their materials and the lettering are to hand; false if
  /// any of them is missing.
  /// </summary>
  public bool Make() {
    if (pass != null) return true;
    // A failed load is latched: later calls neither reload nor log the warning again.
    if (failed) return false;
    blur = Resources.Load<Material>("FrontBlur");
    composite = Resources.Load<Material>("KeeperBadgeComposite");
    logo = LoadLogo();
    if (blur == null || composite == null || logo == null) {
      failed = true;
      Debug.LogWarning("[SignIn] the backdrop's blur, composite or lettering is missing: "
          + "the screen draws on the plain picture");
      return false;
    }
    pass = new Pass(this);
    logoPass = new LogoPass(this);
    Debug.Log(string.Format(CultureInfo.InvariantCulture,
        "[SignIn] backdrop made: lettering {0}x{1} px", logo.width, logo.height));
    return true;
  }

  // Decodes the lettering's PNG, flips it bottom-up and premultiplies its colour by its alpha
  // before the mipmapped texture is built.
  static Texture2D LoadLogo() {
    TextAsset t = Resources.Load<TextAsset>("WhatEvenMattersTitle");
    if (t == null) return null;
    // The 2x2 size is only a start, because LoadImage resizes the texture to the PNG.
    Texture2D tmp = new Texture2D(2, 2, TextureFormat.RGBA32, false, false);
    if (!tmp.LoadImage(t.bytes, false)) {
      UnityEngine.Object.Destroy(tmp);
      return null;
    }
    int w = tmp.width, h = tmp.height;
    Color32[] raw = tmp.GetPixels32();
    Color32[] px = new Color32[raw.Length];
    for (int y = 0; y < h; y++) {
      for (int x = 0; x < w; x++) {
        // Output row y takes source row h-1-y, so with h = 4 row 0 comes from row 3 and the image
        // is stored bottom-up.
        Color32 c = raw[(h - 1 - y) * w + x];
        px[y * w + x] = new Color32(
            (byte)(c.r * c.a / 255), (byte)(c.g * c.a / 255), (byte)(c.b * c.a / 255), c.a);
      }
    }
    Texture2D tex = new Texture2D(w, h, TextureFormat.RGBA32, true, false) {
      name = "SignInLettering",
      wrapMode = TextureWrapMode.Clamp,
      filterMode = FilterMode.Trilinear,
      anisoLevel = 1,
      hideFlags = HideFlags.HideAndDontSave,
    };
    tex.SetPixels32(px);
    // This builds the mip chain and then drops the CPU copy, so the pixels cannot be read back
    // afterwards.
    tex.Apply(true, true);
    UnityEngine.Object.Destroy(tmp);
    return tex;
  }

  /// <summary>Which camera the backdrop draws behind; null unhooks it.</summary>
  public void Follow(Camera camera) {
    cam = camera;
    // Before Make has succeeded this never hooks, so Follow has to be called again once Make
    // returns true.
    bool want = camera != null && pass != null;
    // Guards the event against a second subscription, which would enqueue both passes twice a
    // frame.
    if (want == hooked) return;
    if (want) RenderPipelineManager.beginCameraRendering += Begin;
    else RenderPipelineManager.beginCameraRendering -= Begin;
    hooked = want;
  }

  void Begin(ScriptableRenderContext ctx, Camera c) {
    // Written as a negated comparison so that a NaN Alpha skips drawing as well.
    if (c != cam || pass == null || !(Alpha > 0.002f)) return;
    // Cameras without URP data or a renderer get neither pass.
    if (!c.TryGetComponent(out UniversalAdditionalCameraData data) || data.scriptableRenderer == null) return;
    data.scriptableRenderer.EnqueuePass(pass);
    data.scriptableRenderer.EnqueuePass(logoPass);
  }

  sealed class Pass : ScriptableRenderPass {
    readonly SignInBackdrop owner;
    const int Steps = 5;
    class BlitData {
      public TextureHandle src;
      public Material mat;
      public int pass;
      public float dark, alpha;
    }

    public Pass(SignInBackdrop owner) {
      this.owner = owner;
      renderPassEvent = RenderPassEvent.BeforeRenderingPostProcessing;
      profilingSampler = new ProfilingSampler("Sign-in backdrop");
    }

    TextureHandle Make(RenderGraph g, int w, int h, string name) {
      TextureDesc d = new TextureDesc(Mathf.Max(1, w), Mathf.Max(1, h), false, false) {
        format = UnityEngine.Experimental.Rendering.GraphicsFormat.R16G16B16A16_SFloat,
        filterMode = FilterMode.Bilinear,
        wrapMode = TextureWrapMode.Clamp,
        // Every pixel is written by the blit, so none of the five down and four up buffers needs
        // clearing.
        clearBuffer = false,
        name = name,
      };
      return g.CreateTexture(d);
    }

    void Blit(RenderGraph g, TextureHandle src, TextureHandle dst, int p, string name, bool blend = false) {
      using var b = g.AddRasterRenderPass<BlitData>(name, out BlitData d, profilingSampler);
      d.src = src;
      d.mat = owner.blur;
      d.pass = p;
      // Copied now because the render function runs later, after Dark or Alpha may have changed.
      d.dark = owner.Dark;
      d.alpha = Mathf.Clamp01(owner.Alpha);
      b.UseTexture(src);
      // The lay pass reads and keeps the pixels already down; the others overwrite their buffer.
      b.SetRenderAttachment(dst, 0, blend ? AccessFlags.ReadWrite : AccessFlags.Write);
      // Stops the graph from dropping the pass.
      b.AllowPassCulling(false);
      b.SetRenderFunc((BlitData x, RasterGraphContext ctx) => {
        // All ten blits share one material, so its values are set as each one runs.
        x.mat.SetFloat(idDark, x.dark);
        x.mat.SetFloat(idAlpha, x.alpha);
        Blitter.BlitTexture(ctx.cmd, x.src, new Vector4(1, 1, 0, 0), x.mat, x.pass);
      });
    }

    public override void RecordRenderGraph(RenderGraph g, ContextContainer frameData) {
      UniversalResourceData resourceData = frameData.Get<UniversalResourceData>();
      UniversalCameraData cameraData = frameData.Get<UniversalCameraData>();
      if (!resourceData.activeColorTexture.IsValid()) return;
      Camera cam = cameraData.camera;
      int W = cam.pixelWidth, H = cam.pixelHeight;
      // Below 64 pixels the smaller levels would shrink towards the 1-pixel floor in Make.
      if (W < 64 || H < 64) return;
      TextureHandle[] down = new TextureHandle[Steps];
      TextureHandle src = resourceData.activeColorTexture;
      for (int i = 0; i < Steps; i++) {
        // At 1920x1080 the levels are 960x540, 480x270, 240x135, 120x67 and 60x33.
        down[i] = Make(g, W >> (i + 1), H >> (i + 1), "SignInDown" + i);
        Blit(g, src, down[i], 0, "Sign-in blur: down " + i);
        src = down[i];
      }
      // Back up to half size; the lay pass then draws it onto the full picture.
      for (int i = Steps - 2; i >= 0; i--) {
        TextureHandle up = Make(g, W >> (i + 1), H >> (i + 1), "SignInUp" + i);
        Blit(g, src, up, 1, "Sign-in blur: up " + i);
        src = up;
      }
      Blit(g, src, resourceData.activeColorTexture, 2, "Sign-in blur: lay", blend: true);
    }
  }

  // Draws the premultiplied lettering over the finished frame.
  sealed class LogoPass : ScriptableRenderPass {
    readonly SignInBackdrop owner;
    readonly MaterialPropertyBlock logoProps = new MaterialPropertyBlock();
    class LogoData {
      public Material mat;
      public MaterialPropertyBlock props;
      public Texture tex;
      public TextureHandle target;
    }

    public LogoPass(SignInBackdrop owner) {
      this.owner = owner;
      // After the rest of the frame, so the lettering lands on top.
      renderPassEvent = RenderPassEvent.AfterRendering + 2;
      profilingSampler = new ProfilingSampler("Sign-in lettering");
    }

    public override void RecordRenderGraph(RenderGraph g, ContextContainer frameData) {
      UniversalResourceData resourceData = frameData.Get<UniversalResourceData>();
      UniversalCameraData cameraData = frameData.Get<UniversalCameraData>();
      TextureHandle dst = resourceData.activeColorTexture;
      if (!dst.IsValid()) return;
      Camera cam = cameraData.camera;
      int W = cam.pixelWidth, H = cam.pixelHeight;
      if (W < 64 || H < 64) return;
      // With no LogoRect set, the blurred backdrop still draws and only the lettering is left out.
      if (owner.LogoRect == null || owner.logo == null) return;
      Rect lr = owner.LogoRect(W, H);
      // Set once per frame, not inside the draw.
      logoProps.Clear();
      logoProps.SetVector(idRect, new Vector4(lr.x, lr.y, lr.width, lr.height));
      // The rect is in pixels, so the shader is also given the screen size in pixels.
      logoProps.SetVector(idPic, new Vector4(W, H, 0, 0));
      logoProps.SetFloat(idLogoAlpha, Mathf.Clamp01(owner.Alpha));
      using var b = g.AddRasterRenderPass<LogoData>("Sign-in lettering", out LogoData d, profilingSampler);
      d.mat = owner.composite;
      d.props = logoProps;
      d.tex = owner.logo;
      d.target = dst;
      b.SetRenderAttachment(dst, 0, AccessFlags.ReadWrite);
      b.AllowPassCulling(false);
      b.SetRenderFunc((LogoData x, RasterGraphContext ctx) => {
        x.props.SetTexture(idTex, x.tex);
        // Where UVs start at the top, flip when the attachment is addressed from the bottom left.
        bool flip = SystemInfo.graphicsUVStartsAtTop
            && ctx.GetTextureUVOrigin(ref x.target) == TextureUVOrigin.BottomLeft;
        x.props.SetFloat(idFlip, flip ? 1f : 0f);
        // Six vertices and no mesh: the shader has to place the two triangles from _Rect and _Pic.
        ctx.cmd.DrawProcedural(Matrix4x4.identity, x.mat, 0, MeshTopology.Triangles, 6, 1, x.props);
      });
    }
  }
}
}
