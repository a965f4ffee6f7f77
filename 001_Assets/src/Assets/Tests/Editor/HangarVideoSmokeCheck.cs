/*
 * Runs a smoke test of the hangar video backdrop in a built player when a command-line flag
 * supplies an output path. Boot creates the checker object, and Start then runs timed checks on
 * the backdrop: it prepares, stays silent, loops, covers only the wall area, keeps advancing, and
 * pauses and resumes with visibility. It can also write a BMP of the composed hangar. Each failed
 * check and each logged error goes into one list, and Finish turns that list into a PASS/FAIL
 * report and the process exit code.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Video;

public sealed class HangarVideoSmokeCheck : MonoBehaviour {
  string output;
  HangarVideoBackdrop video;
  /// <summary>
  /// Collects failed check labels and logged errors; Finish counts this list to decide PASS or
  /// FAIL.
  /// </summary>
  readonly List<string> errors = new List<string>();
  int checks;
  /// <summary>
  /// While true, Update keeps calling MarkVisible each frame; the pause check turns it off to
  /// simulate leaving the hangar.
  /// </summary>
  bool visible = true;

  [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
  static void Boot() {
    // Runs only in built players, and only when the flag is followed by a value, which becomes the
    // report path and the prefix for image files.
    if (Application.isEditor) return;
    var args = Environment.GetCommandLineArgs();
    var i = Array.IndexOf(args, "-lanratix-hangar-video-smoke");
    if (i < 0 || i + 1 >= args.Length) return;
    var go = new GameObject("Prueba video hangar");
    var check = go.AddComponent<HangarVideoSmokeCheck>();
    check.output = args[i + 1];
    Application.logMessageReceived += check.Log;
  }
  void Log(string msg, string stack, LogType type) {
    // This one PlayerPrefs exception raised from BeaconMode.Awake is dropped; every other error,
    // exception or assert counts as a failure.
    if (type == LogType.Exception && msg.StartsWith("PlayerPrefsException: Could not store preference value")
      && stack.Contains("BeaconMode.Awake")) return;
    if (type == LogType.Error || type == LogType.Exception || type == LogType.Assert) errors.Add(msg + "\n" + stack);
  }
  void Check(bool value, string label) {
    checks++;
    if (!value) errors.Add(label);
  }
  void Update() { if (visible && video != null) video.MarkVisible(); }
  /// <summary>
  /// Copies the full 1920x1080 wall render texture into a new CPU texture and restores the previous
  /// active target; the caller destroys the result.
  /// </summary>
  Texture2D Read() {
    var previous = RenderTexture.active;
    RenderTexture.active = video.Wall;
    var image = new Texture2D(1920, 1080, TextureFormat.RGBA32, false);
    image.ReadPixels(new Rect(0, 0, 1920, 1080), 0, 0);
    image.Apply();
    RenderTexture.active = previous;
    return image;
  }

  void Picture(Texture image, string suffix) {
    var previous = RenderTexture.active;
    RenderTexture.active = (RenderTexture)image;
    var source = new Texture2D(image.width, image.height, TextureFormat.RGBA32, false);
    source.ReadPixels(new Rect(0, 0, image.width, image.height), 0, 0);
    source.Apply();
    var pixels = source.GetPixels32();
    using (var writer = new BinaryWriter(File.Create(output + suffix + ".bmp"))) {
      // Rows are padded to a multiple of 4 bytes, e.g. width 5 gives 15 bytes, and (15+3)&~3 = 16.
      var rowSize = (source.width * 3 + 3) & ~3;
      writer.Write((byte)66); writer.Write((byte)77);
      // The 54-byte header is followed by 24-bit pixel data, so the file size is 54 plus the
      // padded row size times the height.
      writer.Write(54 + rowSize * source.height); writer.Write(0); writer.Write(54);
      writer.Write(40); writer.Write(source.width); writer.Write(source.height);
      writer.Write((short)1); writer.Write((short)24); writer.Write(0);
      writer.Write(rowSize * source.height); writer.Write(0); writer.Write(0);
      writer.Write(0); writer.Write(0);
      // Rows are written in GetPixels32 order, bottom row first, which is the row order of a BMP
      // with a positive height.
      for (var y = 0; y < source.height; y++) {
        for (var x = 0; x < source.width; x++) {
          var p = pixels[y * source.width + x];
          // Translucent pixels are blended onto a constant dark color because the file has no
          // alpha channel.
          var a = p.a / 255f;
          writer.Write((byte)(p.b * a + 28 * (1 - a)));
          writer.Write((byte)(p.g * a + 22 * (1 - a)));
          writer.Write((byte)(p.r * a + 16 * (1 - a)));
        }
        for (var x = source.width * 3; x < rowSize; x++) writer.Write((byte)0);
      }
    }
    UnityEngine.Object.Destroy(source);
    RenderTexture.active = previous;
  }

  /// <summary>
  /// Draws the room image, the video wall, the platforms and two portraits into a temporary target,
  /// saves it as "-hangar.bmp", and then removes the components it added.
  /// </summary>
  void Composite(BeaconMode mode) {
    var target = RenderTexture.GetTemporary(1920, 1080, 0, RenderTextureFormat.ARGB32);
    var previous = RenderTexture.active;
    RenderTexture.active = target;
    GL.Clear(true, true, Color.black);
    GL.PushMatrix();
    GL.LoadPixelMatrix(0, 1920, 1080, 0);
    Graphics.DrawTexture(new Rect(0, 0, 1920, 1080),
      Resources.Load<Texture2D>("UI/HangarRoomClear"));
    Graphics.DrawTexture(new Rect(0, 0, 1920, 1080), video.Wall);
    HangarPlatforms.DrawGraphics(null);
    var orbit = mode.gameObject.AddComponent<HangarOrbitView>();
    var display = mode.gameObject.AddComponent<HangarDisplayPortraits>();
    foreach (var index in new[] { 0, 3 }) {
      // Portrait index 0 goes to bay 0 and index 3 goes to bay 1.
      var bay = index == 0 ? 0 : 1;
      Texture2D image; Rect rect;
      if (display.Get(mode, orbit, index, out image, out rect))
        Graphics.DrawTexture(display.Fit(bay, image, rect), image, rect, 0, 0, 0, 0);
    }
    GL.PopMatrix();
    Picture(target, "-hangar");
    UnityEngine.Object.Destroy(orbit);
    UnityEngine.Object.Destroy(display);
    RenderTexture.active = previous;
    RenderTexture.ReleaseTemporary(target);
  }

  IEnumerator Start() {
    // Waits two seconds after load so the scene can settle before the first lookups.
    yield return new WaitForSecondsRealtime(2);
    var mode = UnityEngine.Object.FindAnyObjectByType<BeaconMode>();
    Check(File.Exists(Path.Combine(Application.streamingAssetsPath, "Hangar/GalaxiaNaves.mp4")),
      "Falta MP4 local");
    Check(Resources.Load<Texture2D>("UI/HangarVideoPoster") != null, "Falta fondo de reserva");
    video = gameObject.AddComponent<HangarVideoBackdrop>();
    video.MarkVisible();
    var deadline = Time.realtimeSinceStartup + 14;
    while (!video.Player.isPrepared && Time.realtimeSinceStartup < deadline) yield return null;
    Check(video.Player.isPrepared, "Windows no prepara el video");
    if (!video.Player.isPrepared) { Finish(); yield break; }
    Check(video.Player.audioOutputMode == VideoAudioOutputMode.None && video.Player.isLooping,
      "Video no silencioso o sin ciclo");
    Check(video.Player.targetTexture != null && video.Wall != null, "Falta textura de video");
    yield return new WaitForSecondsRealtime(0.4f);
    Check(video.Player.isPlaying && video.Player.frame >= 0, "Video no avanza");
    var first = Read();
    // Samples the frame and floor regions, which must stay transparent, while the centre must be
    // opaque.
    Check(first.GetPixel(100, 100).a < 0.01f && first.GetPixel(960, 900).a < 0.01f &&
      first.GetPixel(960, 210).a < 0.01f, "Video tapa marco o suelo");
    Check(first.GetPixel(960, 600).a > 0.95f, "Pared sin video");
    var frame = video.Player.frame;
    yield return new WaitForSecondsRealtime(3.6f);
    Check(video.Player.frame != frame, "Fotograma congelado");
    var second = Read();
    var pa = first.GetPixels32();
    var pb = second.GetPixels32();
    long diff = 0;
    // Samples every 17th pixel, about 121,977 of 2,073,600, so the summed channel difference must
    // exceed 50,000 to count as motion.
    for (var i = 0; i < pa.Length; i += 17)
      diff += Math.Abs(pa[i].r - pb[i].r) + Math.Abs(pa[i].g - pb[i].g) + Math.Abs(pa[i].b - pb[i].b);
    Check(diff > 50000, "Imagen estática");
    UnityEngine.Object.Destroy(first); UnityEngine.Object.Destroy(second);
    // The composite image is written only when the mode has an arena loadout.
    if (mode?.Arena?.Loadout != null) Composite(mode);
    deadline = Time.realtimeSinceStartup + 13;
    while (video.Loops < 1 && Time.realtimeSinceStartup < deadline) yield return null;
    Check(video.Loops >= 1, "No repite el ciclo");
    // Stopping the MarkVisible calls must pause playback within 0.5 s and freeze the frame
    // counter.
    visible = false;
    yield return new WaitForSecondsRealtime(0.5f);
    Check(!video.Player.isPlaying, "Video sigue fuera del hangar");
    frame = video.Player.frame;
    yield return new WaitForSecondsRealtime(0.3f);
    Check(video.Player.frame == frame, "Pausa sigue decodificando");
    visible = true; video.MarkVisible();
    yield return new WaitForSecondsRealtime(0.5f);
    Check(video.Player.isPlaying, "No reanuda al volver");
    Finish();
  }
  void Finish() {
    // The report lists the result, the version, the check count and each error, and the exit code
    // is 0 only when there are no errors.
    File.WriteAllText(output, (errors.Count == 0 ? "PASS" : "FAIL") + "\nVersion: " +
      Application.version + "\nComprobaciones: " + checks + "\nErrores: " + errors.Count + "\n" +
      string.Join("\n", errors));
    Application.logMessageReceived -= Log;
    Application.Quit(errors.Count == 0 ? 0 : 1);
  }
}
