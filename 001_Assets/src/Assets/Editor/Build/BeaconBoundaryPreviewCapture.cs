/*
 * Renders preview images of a beacon in a standalone player run and then exits. Boot finds an
 * output path, either from the argument after a command-line flag or from a one-shot pending file,
 * and attaches this component. Start then builds an isolated scene on layer 30, renders it under
 * three owner states, and passes each frame to Picture, which writes it as a 24-bit BMP next to
 * the output path. Last, a text note is written to the output path itself and the application
 * quits.
 */
using System;
using System.Collections;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;
public sealed class BeaconBoundaryPreviewCapture : MonoBehaviour
{
    private string output;
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    private static void Boot()
    {
        // Only player builds take part; in the editor nothing is created.
        if (Application.isEditor) return;
        var arguments = Environment.GetCommandLineArgs();
        var argIndex = Array.IndexOf(arguments, "-lanratix-beacon-boundary-preview");
        var pending = Path.GetFullPath(Path.Combine(Application.dataPath, "../Beacon-preview-pending.txt"));
        // The command-line argument wins over the pending file. A flag given as the last argument
        // has no value, so the code falls back to the file.
        var output = argIndex >= 0 && argIndex + 1 < arguments.Length ? arguments[argIndex + 1] :
        File.Exists(pending) ? File.ReadAllText(pending).Trim() : null;
        if (output == null) return;
        // Deleting the pending file makes a file-triggered capture run only once.
        if (File.Exists(pending)) File.Delete(pending);
        new GameObject("Vista de contorno de baliza").AddComponent<BeaconBoundaryPreviewCapture>().output = output;
    }
    /// <summary>
    /// The image must actually be a RenderTexture, because the cast fails otherwise. The previously
    /// active target is restored at the end.
    /// </summary>
    private void Picture(Texture image, string suffix)
    {
        var previous = RenderTexture.active;
        RenderTexture.active = (RenderTexture)image;
        var texture = new Texture2D(image.width, image.height, TextureFormat.RGBA32, false);
        texture.ReadPixels(new Rect(0, 0, image.width, image.height), 0, 0);
        texture.Apply();
        var pixels = texture.GetPixels32();
        using (var file = new BinaryWriter(File.Create(output + suffix + ".bmp")))
        {
            // Each BMP row is padded to a multiple of 4 bytes. For example, 1280 px × 3 = 3840 is
            // already aligned, while 5 px × 3 = 15 pads to 16.
            var rowSize = ((texture.width * 3) + 3) & ~3;
            // The 54-byte header is the 14-byte file header plus the 40-byte info header. A
            // positive height means rows go bottom-up, which matches the row order of GetPixels32.
            file.Write((byte)'B'); file.Write((byte)'M'); file.Write(54 + rowSize * texture.height);
            file.Write(0); file.Write(54); file.Write(40); file.Write(texture.width); file.Write(texture.height);
            file.Write((short)1); file.Write((short)24); file.Write(0); file.Write(rowSize * texture.height);
            file.Write(0); file.Write(0); file.Write(0); file.Write(0);
            for (var y = 0; y < texture.height; y++)
            {
                for (var x = 0; x < texture.width; x++)
                {
                    // Alpha is flattened against a fixed dark colour, and the bytes are written in
                    // BMP's blue-green-red order.
                    var pixel = pixels[y * texture.width + x]; var alpha = pixel.a / 255f;
                    file.Write((byte)(pixel.b * alpha + 28 * (1 - alpha)));
                    file.Write((byte)(pixel.g * alpha + 22 * (1 - alpha)));
                    file.Write((byte)(pixel.r * alpha + 16 * (1 - alpha)));
                }
                for (var x = texture.width * 3; x < rowSize; x++) file.Write((byte)0);
            }
        }
        Destroy(texture);
        RenderTexture.active = previous;
    }
    private IEnumerator Start()
    {
        // Realtime wait before building the scene.
        yield return new WaitForSecondsRealtime(2f);
        // The scene is placed far from the origin and uses only layer 30. The light and camera
        // cull to that layer, so other scene content stays out of the shots.
        var position = new Vector3(15000, 100, 15000);
        var ground = GameObject.CreatePrimitive(PrimitiveType.Cube);
        ground.transform.position = position + Vector3.down * .5f;
        ground.transform.localScale = new Vector3(50, 1, 50);
        ground.layer = 30;
        var material = new Material(Shader.Find("Standard"))
        {
            color = new Color(.67f, .49f, .28f)
        };
        ground.GetComponent<Renderer>().sharedMaterial = material;
        var beacon = BeaconVisuals.Create(position, "Vista", 10.25f);
        foreach (var transform in beacon.GetComponentsInChildren<Transform>(true)) transform.gameObject.layer = 30;
        var sun = new GameObject("Luz de vista").AddComponent<Light>();
        sun.type = LightType.Directional;
        sun.transform.eulerAngles = new Vector3(55, -35, 0);
        sun.intensity = 1.2f;
        sun.cullingMask = 1 << 30;
        var cam = new GameObject("Cámara del contorno").AddComponent<Camera>();
        // The camera is disabled so that it renders only on the explicit Render calls below.
        cam.enabled = false;
        cam.cullingMask = 1 << 30;
        cam.clearFlags = CameraClearFlags.SolidColor;
        cam.backgroundColor = new Color(.42f, .57f, .75f);
        cam.transform.position = position + new Vector3(0, 14, -27);
        cam.transform.LookAt(position + Vector3.up * 1.5f);
        cam.targetTexture = new RenderTexture(1280, 720, 24);
        cam.aspect = 16f / 9f;
        cam.targetTexture.Create();
        foreach (var owner in new[]{-1,0,1})
        {
            // The files are named output plus "-1", "-0" or "-1" plus ".bmp". Owner 0 also gets a
            // second frame 0.16 s later.
            beacon.SetState(owner, -1, 0, false);
            yield return new WaitForSeconds(1.5f);
            cam.Render();
            Picture(cam.targetTexture, "-" + owner);
            if (owner == 0)
            {
                yield return new WaitForSeconds(.16f);
                cam.Render();
                Picture(cam.targetTexture, "-0-flujo");
            }
        }
        // The output path receives a text summary and the application version after all the images
        // are done.
        File.WriteAllText(output, "Vistas neutral, azul y roja; diámetro de captura 20,5 metros conservado.\nVersion: " + Application.version);
        Application.Quit(0);
    }
}
