/*
 * Renders a camera into a fixed-size offscreen texture and hands the pixels back as a readable
 * Texture2D, a render texture or a PNG file. Each capture goes through RenderToEncoded, which
 * draws into a multisampled float target and then blits it into an 8-bit sRGB copy. Render then
 * reads that copy into a CPU-side texture and runs the static interface and overlay hooks over it.
 * The instance owns all three textures, creates them on first use and frees them in Dispose.
 */
using System;
using System.IO;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;

namespace NorvaLor.Look
{
    public sealed class OffscreenCapture : IDisposable
    {
        public int Width { get; private set; }
        public int Height { get; private set; }

        public OffscreenCapture(int width, int height)
        {
            // Sizes are held to 16..8192, so a request of 0×10000 becomes 16×8192.
            Width = Mathf.Clamp(width, 16, 8192);
            Height = Mathf.Clamp(height, 16, 8192);
        }

        private RenderTexture target;
        private RenderTexture encoded;
        private Texture2D read;

        private void Ensure()
        {
            // The textures are rebuilt only when the target is missing or its GPU storage was
            // lost, and encoded is rebuilt along with it.
            if (target != null && target.IsCreated()) return;
            var format = SystemInfo.IsFormatSupported(GraphicsFormat.B10G11R11_UFloatPack32, GraphicsFormatUsage.Render)
                ? RenderTextureFormat.RGB111110Float : RenderTextureFormat.ARGBHalf;
            target = new RenderTexture(Width, Height, 24, format, RenderTextureReadWrite.Linear)
            {
                antiAliasing = 4,
                name = "OffscreenCapture",
            };
            target.Create();
            encoded = new RenderTexture(Width, Height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB)
            {
                antiAliasing = 1,
                name = "OffscreenCaptureSRGB",
            };
            encoded.Create();
        }

        // Make the target now, ahead of the first capture.
        public void Warm()
        {
            Ensure();
        }

        public bool UsedRenderRequest { get; private set; }
        private bool requestFailed;

        public Texture2D Render(Camera cam, bool overlay = false)
        {
            RenderToEncoded(cam);
            // Every call returns the same Texture2D, so a later capture overwrites what an earlier
            // caller received.
            if (read == null) read = new Texture2D(Width, Height, TextureFormat.RGB24, false, false);
            var prev = RenderTexture.active;
            RenderTexture.active = encoded;
            read.ReadPixels(new Rect(0, 0, Width, Height), 0, 0, false);
            // This hook sees the raw read before any overlay, whether or not overlay is set, and
            // its result is ignored.
            if (UnderInterface != null) UnderInterface(cam, read);
            ApplyOverlay(read, overlay);
            read.Apply(false);
            RenderTexture.active = prev;
            return read;
        }

        public RenderTexture RenderEncoded(Camera cam)
        {
            // The returned texture stays owned by this instance.
            RenderToEncoded(cam);
            return encoded;
        }

        private void RenderToEncoded(Camera cam)
        {
            Ensure();
            var prevTarget = cam.targetTexture;
            var prevRect = cam.rect;
            cam.targetTexture = target;
            cam.rect = new Rect(0, 0, 1, 1);
            cam.aspect = (float)Width / Height;
            var rendered = false;
            // Once a render request throws, requestFailed stays set and this instance uses
            // Camera.Render from then on. An unsupported request only falls back for that one
            // call.
            if (!requestFailed)
            {
                try
                {
                    var request = new RenderPipeline.StandardRequest { destination = target };
                    if (RenderPipeline.SupportsRenderRequest(cam, request))
                    {
                        RenderPipeline.SubmitRenderRequest(cam, request);
                        rendered = true;
                    }
                }
                catch (Exception e)
                {
                    requestFailed = true;
                    Debug.LogWarning("[Look] render request failed, using Camera.Render: " + e.Message);
                }
            }
            UsedRenderRequest = rendered;
            if (!rendered) cam.Render();
            cam.targetTexture = prevTarget;
            cam.rect = prevRect;
            cam.ResetAspect();
            // Blit resolves the multisampled target into the ARGB32 sRGB texture that Render reads
            // and RenderEncoded returns.
            Graphics.Blit(target, encoded);
        }

        public static Func<Texture2D, bool> Overlay;

        public static Func<Texture2D, bool> OverlayAbove;

        // Runs under the interface, before any overlay.
        public static Func<Camera, Texture2D, bool> UnderInterface;

        public static Func<Texture2D, bool> OverlayTop;

        public static bool ApplyOverlay(Texture2D read, bool overlay)
        {
            // With overlay false no hook runs. Otherwise every non-null hook runs in the order
            // Overlay, OverlayAbove, OverlayTop, and the result is true when any of them returned
            // true.
            if (!overlay) return false;
            var applied = Overlay != null && Overlay(read);
            if (OverlayAbove != null && OverlayAbove(read)) applied = true;
            if (OverlayTop != null && OverlayTop(read)) applied = true;
            return applied;
        }

        public void RenderPng(Camera cam, string path, bool overlay = false)
        {
            var tex = Render(cam, overlay);
            File.WriteAllBytes(path, tex.EncodeToPNG());
        }

        public void Dispose()
        {
            // The fields are nulled, so a later capture recreates the textures through Ensure.
            if (target != null) { target.Release(); UnityEngine.Object.Destroy(target); target = null; }
            if (encoded != null) { encoded.Release(); UnityEngine.Object.Destroy(encoded); encoded = null; }
            if (read != null) { UnityEngine.Object.Destroy(read); read = null; }
        }
    }
}
