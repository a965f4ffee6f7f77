// Stand-in for Unity's ScreenCapture: the screen image is Screen.width x Screen.height in the clear colour of the cameras that draw to it.
using System;
using System.IO;

namespace UnityEngine
{
    public static class ScreenCapture
    {
        /// <summary>
        /// Unlike Unity, which takes the shot at the end of the frame, this writes the file at
        /// once, and the image is only the top camera's clear colour, not the rendered scene.
        /// </summary>
        public static void CaptureScreenshot(string filename)
        {
            if (string.IsNullOrEmpty(filename)) return;
            try
            {
                var pixels = Internal_ScreenPixels(out int w, out int h);
                var bytes = Texture2D.EncodePng(pixels, w, h, false);
                var full = Path.GetFullPath(filename);
                var folder = Path.GetDirectoryName(full);
                if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
                File.WriteAllBytes(full, bytes);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ArgumentException || e is NotSupportedException)
            {
                Debug.LogError("Failed to store screen shot (" + filename + "): " + e.Message);
            }
        }

        public static Texture2D CaptureScreenshotAsTexture()
        {
            var pixels = Internal_ScreenPixels(out int w, out int h);
            var texture = new Texture2D(w, h, TextureFormat.RGB24, false);
            Texture.CopyRect(pixels, w, h, 0, 0, w, h, texture.Internal_GetPixelBuffer(), w, h, 0, 0);
            return texture;
        }

        // What the screen shows now: black, then each enabled camera without a target texture clears in depth order.
        internal static Color32[] Internal_ScreenPixels(out int width, out int height)
        {
            width = Math.Max(1, Screen.width);
            height = Math.Max(1, Screen.height);
            var color = new Color(0f, 0f, 0f, 1f);
            Camera top = null;
            foreach (var camera in Camera.Internal_All)
            {
                if (camera == null || !camera.isActiveAndEnabled || camera.targetTexture != null) continue;
                if (!camera.Internal_ClearColor(out _)) continue;
                if (top == null || camera.depth >= top.depth) top = camera;
            }
            if (top != null) top.Internal_ClearColor(out color);
            color.a = 1f;
            var c = Texture.ToColor32(color);
            var pixels = new Color32[width * height];
            for (int i = 0; i < pixels.Length; i++) pixels[i] = c;
            return pixels;
        }
    }
}
