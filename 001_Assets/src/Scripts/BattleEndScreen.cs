/*
 * Shows the end-of-match verdict and checks it. BattleEndScreen.Show records the result text and
 * the player's team, starts the clock and plays a voice line. It also hands a music cue to
 * BattleEndAudio, which lives on the same object and lowers the music while the voice is speaking.
 * Draw must then be called every GUI pass for as long as Active stays true. BattleEndSmokeCheck
 * runs only in builds that were launched with its command-line flag. It tests the result mappings
 * and the bundled clips, and checks that the verdict times out during a pause, then writes a
 * PASS/FAIL report and quits.
 */
using System.IO;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public sealed class BattleEndAudio : MonoBehaviour {
	/// <summary>
	/// Caches loaded clips. Slot 0 holds the victory music and slot 1 holds whatever other name was
	/// loaded first, which is kept from then on.
	/// </summary>
	readonly AudioClip[] clips = new AudioClip[2];
	AudioSource voice;
	AudioSource music;
	/// <summary>
	/// Must run before PlayMusic or StopMusic is used. The voice source it receives is only watched
	/// here, for volume and ducking.
	/// </summary>
	public void Initialize(AudioSource source) {
		voice = source;
		music = gameObject.AddComponent<AudioSource>();
		music.playOnAwake = false;
		music.loop = false;
		music.spatialBlend = 0f;
		music.priority = 5;
	}
	public void PlayMusic(string name) {
		music.Stop();
		if (string.IsNullOrEmpty(name)) return;
		// Any name other than "EndVictoryMusic" shares slot 1.
		int slot = name == "EndVictoryMusic" ? 0 : 1;
		if (clips[slot] == null)
			clips[slot] = Resources.Load<AudioClip>("Audio/Announcements/" + name);
		music.clip = clips[slot];
		// Starts at the ducked level because the voice line usually begins at the same moment.
		// Update raises the music to full level once the voice stops.
		music.volume = CombatAudio.Master * CombatAudio.Music * 0.35f;
		if (music.clip != null) music.Play();
	}
	public void StopMusic() { if (music != null) music.Stop(); }
	/// <summary>
	/// Runs every frame. If the voice is playing, the music sits at 0.35 of its mix level;
	/// otherwise it plays at full level.
	/// </summary>
	void Update() {
		if (voice != null) voice.volume = CombatAudio.Master * CombatAudio.Voice * 0.95f;
		if (music != null)
			music.volume = CombatAudio.Master * CombatAudio.Music *
				(voice != null && voice.isPlaying ? 0.35f : 1f);
	}
}

// A brief match verdict drawn over a team-coloured mist, with a voice line
// for the decided result and a short music cue.
public static class BattleEndScreen {
	public const float Duration = 3f;
	/// <summary>
	/// At -100 the elapsed time is far past Duration, so Active is false until the first Show.
	/// </summary>
	static float began = -100f;
	static string result = "";
	static int humanTeam;
	static readonly AudioClip[] clips = new AudioClip[3];
	static AudioSource voice;
	static BattleEndAudio endAudio;
	// Unscaled time keeps the verdict running while the game is paused.
	public static bool Active {
		get {
			float elapsed = Time.unscaledTime - began;
			return elapsed >= 0f && elapsed < Duration;
		}
	}
	public static bool Speaking { get { return voice != null && voice.isPlaying; } }
	/// <summary>
	/// Team 0 is blue and team 1 is red. Any other text, including a draw, gives -1.
	/// </summary>
	public static int WinnerTeam(string value) {
		if (value.StartsWith("VICTORIA AZUL")) return 0;
		if (value.StartsWith("VICTORIA ROJA")) return 1;
		return -1;
	}
	public static string Caption(string value, int team) {
		int winner = WinnerTeam(value);
		return winner < 0 ? "EMPATE" : winner == team ? "GANASTE" : "PERDISTE";
	}
	public static string VoiceName(string value, int team) {
		int winner = WinnerTeam(value);
		return winner < 0 ? "EndDraw" : winner == team ? "EndWin" : "EndLose";
	}
	public static string MusicName(string value, int team) {
		int winner = WinnerTeam(value);
		return winner < 0 ? null : winner == team ? "EndVictoryMusic" : "EndDefeatMusic";
	}
	public static Color Tint(string value) {
		int winner = WinnerTeam(value);
		if (winner == 0) return new Color(0.07f, 0.5f, 1f);
		return winner == 1 ? new Color(1f, 0.075f, 0.12f) : new Color(0.85f, 0.94f, 1f);
	}
	/// <summary>
	/// Resets rendered to -1 so the next Draw renders the mist again even within the same frame.
	/// The voice source and BattleEndAudio are created on the first call and reused after that.
	/// </summary>
	public static void Show(string value, int team) {
		result = value; humanTeam = team; began = Time.unscaledTime; rendered = -1;
		if (voice == null) {
			voice = new GameObject("Voz de resultado de partida").AddComponent<AudioSource>();
			voice.playOnAwake = false;
			voice.spatialBlend = 0f;
			voice.priority = 0;
			endAudio = voice.gameObject.AddComponent<BattleEndAudio>();
			endAudio.Initialize(voice);
		}
		string name = VoiceName(value, team);
		// The index follows VoiceName: win is 0, lose is 1 and draw is 2.
		int index = name == "EndWin" ? 0 : name == "EndLose" ? 1 : 2;
		if (clips[index] == null) clips[index] = Resources.Load<AudioClip>("Audio/Announcements/" + name);
		voice.Stop();
		voice.clip = clips[index];
		voice.volume = CombatAudio.Master * CombatAudio.Voice * 0.95f;
		if (voice.clip != null) voice.Play();
		endAudio.PlayMusic(MusicName(value, team));
	}
	public static void Reset() {
		began = -100f;
		if (voice != null) voice.Stop();
		if (endAudio != null) endAudio.StopMusic();
	}

	static Material mist;
	static RenderTexture surface;
	static Font font;
	/// <summary>
	/// Holds the frame number of the last mist render.
	/// </summary>
	static int rendered = -1;
	/// <summary>
	/// Works on a 1920×1080 virtual canvas scaled to the screen. It saves and restores the GUI
	/// matrix, colour and depth so that other GUI code is not affected.
	/// </summary>
	public static void Draw() {
		if (!Active) return;
		float elapsed = Time.unscaledTime - began;
		Matrix4x4 previousMatrix = GUI.matrix;
		Color previousColor = GUI.color;
		int previousDepth = GUI.depth;
		GUI.depth = -2500;
		GUI.matrix = Matrix4x4.Scale(new Vector3(Screen.width / 1920f, Screen.height / 1080f, 1f));
		GUI.color = Color.white;
		// The render texture is created even if the shader fails to load. In that case the mist
		// stays null and only the text is drawn.
		if (mist == null) {
			Shader shader = Resources.Load<Shader>("BattleEndMist");
			if (shader != null) mist = new Material(shader);
			surface = new RenderTexture(960, 540, 0, RenderTextureFormat.ARGB32) {
				name = "Bruma de resultado", filterMode = FilterMode.Bilinear };
			surface.Create();
		}
		if (mist != null) {
			// The GUI can run several times in one frame, so this guard renders the mist at most
			// once per frame.
			if (rendered != Time.frameCount) {
				mist.SetColor("_Energy", Tint(result));
				mist.SetFloat("_Age", elapsed);
				// Blit changes the active render target, so the previous target is put back
				// afterwards.
				RenderTexture previous = RenderTexture.active;
				Graphics.Blit(Texture2D.whiteTexture, surface, mist);
				RenderTexture.active = previous;
				rendered = Time.frameCount;
			}
			GUI.DrawTexture(new Rect(0f, 0f, 1920f, 1080f), surface);
		}
		if (voice != null) voice.volume = CombatAudio.Master * CombatAudio.Voice * 0.95f;
		if (font == null) font = Resources.Load<Font>("UI/MenuFont");
		// Fades in over 0.45 s and out over the last 0.3 s. For example, at elapsed 2.85 the exit
		// input is (2.85−3+0.3)/0.3 = 0.5, which gives exit = 0.5.
		float enter = Mathf.SmoothStep(0f, 1f, elapsed / 0.45f);
		float exit = 1f - Mathf.SmoothStep(0f, 1f, (elapsed - Duration + 0.3f) / 0.3f);
		float alpha = enter * exit;
		var style = new GUIStyle(GUI.skin.label) {
			font = font, fontSize = 92, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter
		};
		Rect place = new Rect(310f, 414f, 1300f, 132f);
		string caption = Caption(result, humanTeam);
		Color tint = Tint(result);
		// Draws five rings (offsets of 10, 8, 6, 4 and 2 units) in four directions, 20 faint
		// copies in all, to build a glow behind the white caption.
		for (int glow = 10; glow >= 2; glow -= 2) {
			style.normal.textColor = new Color(tint.r, tint.g, tint.b, alpha * 0.10f);
			foreach (Vector2 offset in new Vector2[] {
				Vector2.up, Vector2.down, Vector2.left, Vector2.right }) {
				GUI.Label(new Rect(place.position + offset * glow, place.size), caption, style);
			}
		}
		style.normal.textColor = new Color(1f, 1f, 1f, alpha);
		GUI.Label(place, caption, style);
		style.fontSize = 24;
		style.normal.textColor = new Color(0.86f, 0.93f, 1f, alpha);
		GUI.Label(new Rect(460f, 558f, 1000f, 50f), WinnerTeam(result) < 0 ? "DOS EQUIPOS · UNA GRAN BATALLA" :
			WinnerTeam(result) == 0 ? "VICTORIA DEL EQUIPO AZUL" : "VICTORIA DEL EQUIPO ROJO", style);
		GUI.matrix = previousMatrix;
		GUI.color = previousColor;
		GUI.depth = previousDepth;
	}
}

public sealed class BattleEndSmokeCheck : MonoBehaviour {
	string output;
	int checks;
	readonly List<string> errors = new List<string>();

	[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
	static void Boot() {
		if (Application.isEditor) return;
		string[] args = System.Environment.GetCommandLineArgs();
		int index = System.Array.IndexOf(args, "-lanratix-end-smoke");
		if (index < 0 || index + 1 >= args.Length) return;
		new GameObject("Prueba final de partida").AddComponent<BattleEndSmokeCheck>().output = args[index + 1];
	}

	void Check(bool ok, string message) {
		checks++;
		if (!ok) errors.Add(message);
	}

	IEnumerator Start() {
		yield return new WaitForSecondsRealtime(2f);
		string[] results = { "VICTORIA AZUL POR BALIZAS", "VICTORIA ROJA POR BALIZAS", "EMPATE" };
		foreach (string result in results) {
			foreach (int team in new int[] { 0, 1 }) {
				int winner = BattleEndScreen.WinnerTeam(result);
				string expected = winner < 0 ? "EMPATE" : winner == team ? "GANASTE" : "PERDISTE";
				Check(BattleEndScreen.Caption(result, team) == expected, "Resultado relativo al piloto incorrecto");
				string name = BattleEndScreen.VoiceName(result, team);
				AudioClip clip = Resources.Load<AudioClip>("Audio/Announcements/" + name);
				Check(clip != null, "Falta voz" + name);
				if (clip != null) {
					clip.LoadAudioData();
					yield return null;
					// The voice lines are expected to last between 0.2 s and 3 s. The check waits
					// one frame after LoadAudioData before reading the clip.
					Check(clip.length > 0.2f && clip.length < 3f, "Duración voz" + name);
					Check(clip.loadState == AudioDataLoadState.Loaded, "No carga voz" + name);
				}
				Check(BattleEndScreen.MusicName(result, team) == (winner < 0 ? null : winner == team ? "EndVictoryMusic" : "EndDefeatMusic"), "Música no corresponde al resultado");
				Color tint = BattleEndScreen.Tint(result);
				Check(winner < 0 ? tint.r > .8f && tint.b > .8f : winner == 0 ? tint.b > tint.r : tint.r > tint.b, "Bruma no respeta equipo");
			}
		}
		foreach (string result in new[] { "EndVictoryMusic", "EndDefeatMusic" }) {
			AudioClip clip = Resources.Load<AudioClip>("Audio/Announcements/" + result);
			Check(clip != null, "Falta música" + result);
			if (clip != null) {
				clip.LoadAudioData();
				yield return null;
				Check(clip.length > 3f && clip.length < 9f, "Música no es un cierre breve" + result);
			}
		}
		// The game is paused when the verdict is announced.
		Time.timeScale = 0f;
		BattleEndScreen.Show("EMPATE", 0);
		Check(BattleEndScreen.Active, "No empieza cierre en pausa");
		// 3.2 s of real time is longer than Duration. Active must therefore turn false even though
		// timeScale is 0.
		yield return new WaitForSecondsRealtime(3.2f);
		Check(!BattleEndScreen.Active && Time.timeScale == 0f, "No deja paso a resultados usando reloj real");
		BattleEndScreen.Reset();
		Time.timeScale = 1f;
		// The report starts with PASS or FAIL and lists every failed message. The process exits
		// with code 0 only when no check failed.
		File.WriteAllText(output, (errors.Count == 0 ? "PASS" : "FAIL") + "\nVersion: " + Application.version + "\nComprobaciones: " + checks + "\nErrores: " + errors.Count + "\n" + string.Join("\n", errors.ToArray()));
		Application.Quit(errors.Count == 0 ? 0 : 1);
	}
}
