/*
 * Sets up a looping VideoPlayer on the first MarkVisible, which DrawGui calls on every GUI pass,
 * and decodes into a 1280×720 texture. Update plays the video only while Wanted, meaning it was
 * marked within the last two frames, and pauses it otherwise. It first fills the 1920×1080 wall
 * from the poster, then passes each newly decoded frame through the projection material onto the
 * wall. OnDestroy unsubscribes and frees the player and the textures.
 */
using System.IO;
using UnityEngine;
using UnityEngine.Video;

/// <summary>
/// Reproduce en bucle el plano pregrabado y actualiza una textura-pared decodificada una sola vez por frame
/// real del vídeo. Solo se reproduce mientras se dibuja; si deja de dibujarse durante más de dos frames, se pausa.
/// </summary>
public sealed class HangarVideoBackdrop : MonoBehaviour
{
	VideoPlayer player;
	RenderTexture decoded, wall;
	Material projection;
	Texture2D poster;
	/// <summary>
	/// Starts far in the past so that Wanted stays false until MarkVisible is first called.
	/// </summary>
	int visibleFrame = -100;
	/// <summary>
	/// Lies below any real frame index, so the first decoded frame is always copied.
	/// </summary>
	long renderedFrame = -2;
	bool preparedWall;

	public VideoPlayer Player { get { return player; } }
	public RenderTexture Wall { get { return wall; } }
	public int Loops { get; private set; }

	public void MarkVisible()
	{
		visibleFrame = Time.frameCount;
		Initialize();
	}

	/// <summary>
	/// If marked at frame 50, the video stays wanted through frame 52 and pauses on frame 53.
	/// </summary>
	public bool Wanted { get { return Time.frameCount - visibleFrame <= 2; } }

	void Initialize()
	{
		if (player != null) return;
		poster = Resources.Load<Texture2D>("UI/HangarVideoPoster");
		projection = new Material(Shader.Find("Lanratix/HangarVideoWall"));
		decoded = new RenderTexture(1280, 720, 0, RenderTextureFormat.ARGB32) { name = "Video del hangar · decodificación" };
		decoded.Create();
		wall = new RenderTexture(1920, 1080, 0, RenderTextureFormat.ARGB32) { name = "Video del hangar · pared" };
		wall.Create();
		player = gameObject.AddComponent<VideoPlayer>();
		player.playOnAwake = false;
		player.source = VideoSource.Url;
		player.url = Path.Combine(Application.streamingAssetsPath, "Hangar/GalaxiaNaves.mp4");
		player.renderMode = VideoRenderMode.RenderTexture;
		player.targetTexture = decoded;
		player.audioOutputMode = VideoAudioOutputMode.None;
		player.isLooping = true;
		player.waitForFirstFrame = true;
		// Saltar los fotogramas atrasados mantiene la cadencia del fondo.
		player.skipOnDrop = true;
		// Unscaled time keeps playback going when the game time scale is zero.
		player.timeUpdateMode = VideoTimeUpdateMode.UnscaledGameTime;
		player.loopPointReached += OnLoop;
		player.errorReceived += OnError;
		player.Prepare();
	}
	void OnLoop(VideoPlayer value) { Loops++; }
	void OnError(VideoPlayer value, string message) { Debug.LogWarning("Video del hangar: " + message); }

	void Update()
	{
		if (player == null) return;
		if (Wanted) { if (player.isPrepared && !player.isPlaying) player.Play(); }
		else if (player.isPlaying) player.Pause();
		if (!preparedWall)
		{
			Graphics.Blit(poster != null ? poster : Texture2D.blackTexture, wall, projection);
			preparedWall = true;
		}
		// Copying only when the frame number changes blits each decoded frame once; frame stays
		// negative until one is ready.
		if (Wanted && player.isPrepared && player.frame >= 0 && player.frame != renderedFrame)
		{
			Graphics.Blit(decoded, wall, projection);
			renderedFrame = player.frame;
		}
	}

	public void DrawGui()
	{
		MarkVisible();
		// Drawing waits for Repaint and for the wall to hold at least the poster.
		if (Event.current.type == EventType.Repaint && preparedWall)
			GUI.DrawTexture(new Rect(0, 0, 1920, 1080), wall, ScaleMode.StretchToFill, true);
	}
	void OnDestroy()
	{
		if (player != null)
		{
			player.loopPointReached -= OnLoop;
			player.errorReceived -= OnError;
			player.Stop();
			Destroy(player);
		}
		if (decoded != null) { decoded.Release(); Destroy(decoded); }
		if (wall != null) { wall.Release(); Destroy(wall); }
		if (projection != null) Destroy(projection);
	}
}
