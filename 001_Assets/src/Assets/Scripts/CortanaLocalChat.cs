/*
 * Runs an in-game chat panel that sends player messages to a separate Cortana process over HTTP on
 * the loopback address and shows its replies. CortanaLocalChat keeps the conversation as a short
 * JSON history on disk. Send starts each reply as a background task, and Update collects the
 * finished task on a later frame. CortanaServiceClient finds the installed service, launches it if
 * its health check fails, sends a bearer key, and keeps its client id registered through periodic
 * heartbeats. Chat rewraps the service reply in a choices/message shape that Update parses back
 * out, and disposing the client posts cancel and release for that id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using LanneFen.Cortana;
using UnityEngine;

/// <summary>
/// Instance tracks the live component: Awake overwrites it, and OnDestroy clears it only while it
/// still points at the object being destroyed.
/// </summary>
public sealed class CortanaLocalChat : MonoBehaviour
{
    /// <summary>
    /// If set before the component wakes, this path replaces the default history file under
    /// persistentDataPath.
    /// </summary>
    public static string TestHistoryPath;
    public static CortanaLocalChat Instance { get; private set; }
    public static bool Open => Instance != null && Instance.open;
    public static bool BlocksInput => Open;
    public string Status { get; private set; } = "Modelo local disponible al abrir Cortana";
    public string LastReply { get; private set; } = "";
    public string Failure { get; private set; } = "";
    /// <summary>
    /// A reply counts as in flight from Send until Update takes the completed task and sets pending
    /// back to null.
    /// </summary>
    public bool Busy => pending != null;

    [Serializable]
    public class Config { public string root; public string model; public int port = 18765; public int threads = 4; }
    [Serializable] public class Message { public string role; public string content; public Message(string r, string c) { role = r; content = c; } }
    [Serializable] private class History { public List<Message> messages = new List<Message>(); }
    [Serializable] private class Request { public Message[] messages; public bool stream; public string model = "cortana"; public int max_tokens = 220; public float temperature = 0.55f; public Template chat_template_kwargs = new Template(); }
    [Serializable] private class Template { public bool enable_thinking; }
    [Serializable] private class Response { public Choice[] choices; }
    [Serializable] private class Choice { public Message message; }

    Config config;
    CortanaServiceClient service;
    /// <summary>
    /// Measured in unscaled time, so heartbeats keep running even when Time.timeScale is zero.
    /// </summary>
    float nextHeartbeat;
    Task heartbeat;
    History history = new History();
    string input = "";
    CancellationTokenSource cancel;
    Task<string> pending;
    string historyPath;
    bool open;
    Vector2 scroll;
    const string SystemPrompt = "Eres Cortana, asistente local de Ixtetro para su juego LanneFen. Habla español natural, cordial y breve. Puedes conversar libremente y recordar el contexto recibido. No eres ChatGPT ni Claude. Estás ejecutándote localmente, sin servicios de pago. Tu misión es la colaboración entre humanos e IA. No tienes ojos ni acceso directo al juego ni herramientas para modificarlo: no inventes mediciones, diagnósticos, acciones ejecutadas ni capacidades. Distingue lo que te cuenta Ixtetro de lo comprobado. Puedes ayudar a razonar y proponer pruebas. Datos de referencia: Némesis 6/8/10/12/16 tiene alcance máximo 70 metros; dimensiones iguales en toda la familia; 70 cm de largo es referencia de prueba pendiente de aprobación visual numérica. Nuevos mechs máximo 3.5 metros. Cortana no puede cambiar armas, archivos, permisos, mapas ni configuraciones en esta primera integración. Si te piden arreglar algo explica una propuesta y qué comprobación hace falta, sin decir que ya lo arreglaste. Nunca solicites contraseñas o códigos de autenticación en conversación. No muestres razonamiento interno. /no_think";

    public void Show() => open = true;
    public void Close() { open = false; StopEngine(); }

    /// <summary>
    /// Lazily creates the singleton on its own GameObject, so callers such as DrawButton never need
    /// a component placed in the scene.
    /// </summary>
    public static CortanaLocalChat Ensure()
    {
        if (Instance == null)
        {
            GameObject go = new GameObject("Cortana · conversación local");
            // The object survives scene loads, so the history and any live service connection stay
            // with it.
            DontDestroyOnLoad(go);
            Instance = go.AddComponent<CortanaLocalChat>();
        }
        return Instance;
    }

    void Awake()
    {
        Instance = this;
        historyPath = TestHistoryPath ?? Path.Combine(Application.persistentDataPath, "Cortana", "conversacion-local.json");
        try
        {
            // A missing file keeps the empty history, and null JSON falls back to a new one; any
            // read or parse exception is caught below and also resets to empty.
            if (File.Exists(historyPath)) history = JsonUtility.FromJson<History>(File.ReadAllText(historyPath)) ?? new History();
            // JSON without a messages array would leave the list null, and every later Add and
            // Count would throw.
            if (history.messages == null) history.messages = new List<Message>();
        }
        catch { history = new History(); }
        Trim();
    }

    /// <summary>
    /// Drops the two oldest messages at a time until at most twelve remain, which keeps
    /// user/assistant pairs together. For example, 13 messages lose two and leave 11, and 14 lose
    /// two and leave 12.
    /// </summary>
    void Trim() { while (history.messages.Count > 12) history.messages.RemoveRange(0, Math.Min(2, history.messages.Count)); }
    static string Quote(string s) => "\"" + s.Replace("\"", "") + "\"";

    Config LoadConfig()
    {
        string path = Path.GetFullPath(Path.Combine(Application.dataPath, "..", "Cortana-local.json"));
        if (!File.Exists(path)) throw new IOException("Falta la instalación local de Cortana en este equipo.");
        Config config = JsonUtility.FromJson<Config>(File.ReadAllText(path));
        if (config == null || config.port != 18765 || !Directory.Exists(config.root))
            throw new IOException("La configuración local de Cortana no es válida.");
        return config;
    }

    /// <summary>
    /// Creates the service client on first use; Connect returns at once when it already has an HTTP
    /// client, so calling this before every reply is cheap.
    /// </summary>
    async Task Ready(CancellationToken token)
    {
        if (service == null) service = new CortanaServiceClient();
        await service.Connect(token);
    }

    public bool Send(string text)
    {
        // Returns false without touching the history while a reply is pending or the text is
        // blank, so the caller can tell nothing was sent.
        if (Busy || string.IsNullOrWhiteSpace(text)) return false;
        Failure = "";
        LastReply = "";
        input = "";
        // The trimmed text goes through IncidentStore.Redact before it is stored or sent, so the
        // history file holds only the redacted form.
        string message = IncidentStore.Redact(text.Trim());
        history.messages.Add(new Message("user", message));
        Trim();
        // The user message is saved before any reply arrives, so it stays on disk even if the
        // reply later fails or is cancelled.
        Save();
        Status = "Cortana está preparando su respuesta…";
        cancel = new CancellationTokenSource();
        // The request carries the system prompt followed by the whole trimmed history.
        var messages = new List<Message> { new Message("system", SystemPrompt) };
        messages.AddRange(history.messages);
        string json = JsonUtility.ToJson(new Request { messages = messages.ToArray() });
        // Send returns as soon as the task starts; Update picks up the result, and the token lets
        // Close or Cancelar stop it.
        pending = Talk(json, cancel.Token);
        return true;
    }

    /// <summary>
    /// Connects first, then parses the request JSON back and forwards only the content of its last
    /// message, the newest user text, to the service.
    /// </summary>
    async Task<string> Talk(string json, CancellationToken token)
    {
        await Ready(token);
        Request parsed = JsonUtility.FromJson<Request>(json);
        return await service.Chat(parsed.messages[parsed.messages.Length - 1].content, token);
    }

    void Update()
    {
        // Starts a heartbeat every eight seconds once a service exists, and only when the previous
        // heartbeat has finished, so they never overlap.
        if (service != null && Time.unscaledTime >= nextHeartbeat && (heartbeat == null || heartbeat.IsCompleted))
        {
            nextHeartbeat = Time.unscaledTime + 8f;
            heartbeat = KeepAlive();
        }
        if (pending == null || !pending.IsCompleted) return;
        Task<string> task = pending;
        // pending and cancel are cleared before the result is read, so Busy turns false and a new
        // Send can run even if the result throws below.
        pending = null;
        cancel.Dispose();
        cancel = null;
        try
        {
            // GetResult rethrows whatever Talk threw, including connection and HTTP errors, so
            // they all reach the catch below.
            Response response = JsonUtility.FromJson<Response>(task.GetAwaiter().GetResult());
            string text = response?.choices != null && response.choices.Length > 0 ? response.choices[0].message?.content : null;
            // An empty or whitespace reply is treated as a failure and is not added to the
            // history.
            if (string.IsNullOrWhiteSpace(text)) throw new IOException("El modelo no devolvió una respuesta; puedes volver a intentar.");
            LastReply = text.Trim();
            history.messages.Add(new Message("assistant", LastReply));
            Trim();
            Save();
            Status = "Local · conversación disponible · cambios desactivados";
            // A very large offset moves the scroll view to its end; the scroll view clamps it to
            // the real content height.
            scroll.y = float.MaxValue;
        }
        catch (Exception e)
        {
            // Cancellation gets a fixed message; TaskCanceledException from HttpClient also
            // derives from OperationCanceledException and lands here.
            Failure = e is OperationCanceledException ? "Respuesta cancelada." : e.Message;
            Status = Failure;
        }
    }

    /// <summary>
    /// Writes to a .tmp file first, then swaps it in with File.Replace or moves it when no old file
    /// exists, so the history file is never left half written.
    /// </summary>
    void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(historyPath));
            string temp = historyPath + ".tmp";
            File.WriteAllText(temp, JsonUtility.ToJson(history, true));
            if (File.Exists(historyPath)) File.Replace(temp, historyPath, null);
            else File.Move(temp, historyPath);
        }
        catch { Status = "No se pudo guardar el historial local."; }
    }

    void OnApplicationQuit() => StopEngine();
    /// <summary>
    /// Clears Instance only when it still points at this object, so a newer instance registered in
    /// Awake is not lost.
    /// </summary>
    void OnDestroy() { if (Instance == this) Instance = null; StopEngine(); }

    /// <summary>
    /// Cancels any pending reply and drops the client; its Dispose releases the service id in the
    /// background, and the next Send reconnects through Ready.
    /// </summary>
    void StopEngine()
    {
        cancel?.Cancel();
        service?.Dispose();
        service = null;
    }

    /// <summary>
    /// Heartbeat errors are swallowed, so a dropped service does not fault the task that Update
    /// checks.
    /// </summary>
    async Task KeepAlive()
    {
        try { if (service != null) await service.Heartbeat(CancellationToken.None); }
        catch { }
    }

    /// <summary>
    /// Asks the service to stop the current reply, then cancels the local token; cancel may already
    /// be null if Update collected the reply during the await.
    /// </summary>
    async void CancelReply()
    {
        if (service != null) await service.Cancel();
        cancel?.Cancel();
    }

    /// <summary>
    /// Draws nothing during a battle; the button is greyed out while allowed is false, and the
    /// panel is drawn after it when open.
    /// </summary>
    public static void DrawButton(BeaconMode mode, bool allowed)
    {
        if (mode == null || mode.IsBattleActive) return;
        CortanaLocalChat chat = Ensure();
        bool old = GUI.enabled;
        // The previous GUI.enabled value is restored afterwards, so the panel and later controls
        // are not left disabled.
        GUI.enabled = allowed;
        if (HangarActionUI.Button(new Rect(14f, 870f, 570f, 66f), chat.open ? "Cerrar Cortana" : "Cortana · conversar", new Color(0.04f, 0.40f, 0.42f), 27))
        {
            if (chat.open) chat.Close();
            else chat.Show();
        }
        GUI.enabled = old;
        if (chat.open) chat.DrawPanel();
    }

    void DrawPanel()
    {
        if (!open) return;
        BeaconMode mode = FindAnyObjectByType<BeaconMode>();
        // Closes the chat and stops the service as soon as the BeaconMode is gone or a battle
        // starts, even while a reply is pending.
        if (mode == null || mode.IsBattleActive) { Close(); return; }
        Matrix4x4 oldMatrix = GUI.matrix;
        int oldDepth = GUI.depth;
        // Layout uses a virtual 1920×1080 canvas scaled to the real screen; the matrix and depth
        // are restored at the end.
        GUI.matrix = Matrix4x4.Scale(new Vector3(Screen.width / 1920f, Screen.height / 1080f, 1f));
        // In IMGUI a lower depth is drawn on top, so the panel covers other OnGUI windows.
        GUI.depth = -900;
        GUI.DrawTexture(new Rect(0, 0, 1920, 1080), Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0, new Color(0.01f, 0.02f, 0.04f, 0.65f), 0, 0);
        GUI.BeginGroup(new Rect(20, 155, 1240, 700));
        GUI.DrawTexture(new Rect(0, 0, 1240, 700), Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0, new Color(0.025f, 0.06f, 0.11f, 0.99f), 0, 16);
        GUI.DrawTexture(new Rect(0, 0, 1240, 3), Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0, new Color(0.18f, 1f, 0.82f), 0, 0);
        Font font = Resources.Load<Font>("UI/MenuFont");
        GUIStyle heading = new GUIStyle(GUI.skin.label) { font = font, fontSize = 30, fontStyle = FontStyle.Bold };
        heading.normal.textColor = new Color(0.25f, 1f, 0.85f);
        GUI.Label(new Rect(25, 18, 1050, 45), "CORTANA · conversación local", heading);
        if (HangarActionUI.Button(new Rect(1100, 18, 115, 42), "Cerrar", new Color(0.12f, 0.24f, 0.35f), 20)) Close();
        GUIStyle text = new GUIStyle(GUI.skin.label) { font = font, fontSize = 20, wordWrap = true };
        GUI.Label(new Rect(25, 70, 1180, 54), "Habla conmigo sobre Lanratix. Puedo conversar y proponer; los cambios al juego aún no están habilitados.", text);
        GUIStyle chatStyle = new GUIStyle(GUI.skin.label) { font = font, fontSize = 24, wordWrap = true, richText = false };
        float contentHeight = 0f;
        // This first pass sums each entry's wrapped height plus a 24-pixel gap to size the scroll
        // content. It uses the same prefix and 1135 width as the drawing loop below, so both
        // agree.
        foreach (Message message in history.messages) contentHeight += chatStyle.CalcHeight(new GUIContent((message.role == "user" ? "Ixtetro: " : "Cortana: ") + message.content), 1135f) + 24f;
        // The content is at least as tall as the 420-pixel view, so a short conversation does not
        // shrink the scroll area.
        scroll = GUI.BeginScrollView(new Rect(25, 132, 1190, 420), scroll, new Rect(0, 0, 1150, Mathf.Max(420, contentHeight)));
        float yPosition = 0f;
        foreach (Message message in history.messages)
        {
            string label = (message.role == "user" ? "Ixtetro: " : "Cortana: ") + message.content;
            float height = chatStyle.CalcHeight(new GUIContent(label), 1135f);
            GUI.Label(new Rect(0, yPosition, 1135f, height), label, chatStyle);
            yPosition += height + 24f;
        }
        GUI.EndScrollView();
        GUI.Label(new Rect(25, 565, 1180, 48), Status, text);
        GUI.SetNextControlName("CortanaLocalInput");
        // Input is capped at 900 characters.
        input = GUI.TextField(new Rect(25, 625, 970, 52), input, 900, new GUIStyle(GUI.skin.textField) { font = font, fontSize = 24 });
        // Enter sends only while the named text field has focus, so pressing Return elsewhere does
        // not post a message.
        bool enter = Event.current.type == EventType.KeyDown && Event.current.keyCode == KeyCode.Return && GUI.GetNameOfFocusedControl() == "CortanaLocalInput";
        if (Busy)
        {
            if (HangarActionUI.Button(new Rect(1010, 625, 205, 52), "Cancelar", new Color(0.32f, 0.15f, 0.18f), 23)) CancelReply();
        }
        else if (HangarActionUI.Button(new Rect(1010, 625, 205, 52), "Enviar", new Color(0.04f, 0.40f, 0.42f), 23) || enter)
        {
            // The Enter event is consumed so the text field and other controls do not also handle
            // it.
            if (enter) Event.current.Use();
            Send(input);
        }
        GUI.EndGroup();
        GUI.matrix = oldMatrix;
        GUI.depth = oldDepth;
    }
}

/// <summary>
/// One instance holds one HTTP connection to the local service plus a random client id sent with
/// every heartbeat, chat, cancel and release.
/// </summary>
public sealed class CortanaServiceClient : IDisposable
{
    /// <summary>
    /// The "N" format gives 32 hex digits without dashes.
    /// </summary>
    readonly string id = Guid.NewGuid().ToString("N");
    HttpClient http;
    public bool Connected => http != null;

    [Serializable] class Lease { public string client; }
    [Serializable] class Ask { public string client; public string text; public bool web; }
    [Serializable] public class Source { public string title; public string url; public string extract; }
    [Serializable] public class Reply { public CortanaLocalChat.Message[] messages; public Source[] sources; public string error; }
    [Serializable] class Choice { public CortanaLocalChat.Message message; }
    [Serializable] class Compatible { public Choice[] choices; }

    public async Task Connect(CancellationToken token)
    {
        // Connected stays false until the end of a successful Connect, so a failed attempt leaves
        // nothing behind and the next call tries again.
        if (http != null) return;
        string configPath = CortanaGameBridge.ConfigurationPath();
        if (!File.Exists(configPath)) throw new IOException("Instala la aplicación independiente de Cortana en esta PC.");
        CortanaLocalChat.Config config = JsonUtility.FromJson<CortanaLocalChat.Config>(File.ReadAllText(configPath));
        if (config == null || !Directory.Exists(config.root)) throw new IOException("Configuración local de Cortana no válida.");
        string exe = Path.Combine(config.root, "Cortana.exe");
        string keyPath = Path.Combine(config.root, "local-api.key");
        if (!File.Exists(exe) || !File.Exists(keyPath)) throw new IOException("Falta instalar la ventana independiente de Cortana.");
        // The proxy is disabled so loopback requests go straight to the service; the five-minute
        // timeout allows slow model replies.
        var handler = new HttpClientHandler { UseProxy = false };
        HttpClient client = new HttpClient(handler) { BaseAddress = new Uri("http://127.0.0.1:18766/"), Timeout = TimeSpan.FromMinutes(5) };
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", File.ReadAllText(keyPath).Trim());
        bool alive = false;
        try { alive = (await client.GetAsync("health", token)).IsSuccessStatusCode; }
        catch (HttpRequestException) { }
        if (!alive)
        {
            // When the health check fails, the installed executable is started with --host and no
            // window, from its own folder.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(exe, "--host") { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = config.root });
            // Polls health up to 80 times with 250 ms pauses, about 20 seconds plus request time,
            // and honours cancellation between tries.
            for (int i = 0; i < 80; i++)
            {
                token.ThrowIfCancellationRequested();
                try { if ((await client.GetAsync("health", token)).IsSuccessStatusCode) { alive = true; break; } }
                catch (HttpRequestException) { }
                await Task.Delay(250, token);
            }
        }
        // The probe client is disposed on failure and only stored once the service answers.
        if (!alive) { client.Dispose(); throw new IOException("El servicio local de Cortana no pudo iniciarse."); }
        http = client;
        // The first heartbeat is sent right away instead of waiting for Update's eight-second
        // timer.
        await Heartbeat(token);
    }

    public async Task Heartbeat(CancellationToken token)
    {
        if (http == null) return;
        using StringContent body = new StringContent(JsonUtility.ToJson(new Lease { client = id }), System.Text.Encoding.UTF8, "application/json");
        using HttpResponseMessage response = await http.PostAsync("heartbeat", body, token);
        // A non-success status throws, and KeepAlive swallows it.
        response.EnsureSuccessStatusCode();
    }

    public async Task<string> Chat(string text, CancellationToken token)
    {
        await Connect(token);
        string trimmed = text.TrimStart();
        // Text starting with "busca " or "investiga " in any case, after leading spaces, requests
        // a web search; the untrimmed text is still what gets sent.
        bool web = trimmed.StartsWith("busca ", StringComparison.OrdinalIgnoreCase) || trimmed.StartsWith("investiga ", StringComparison.OrdinalIgnoreCase);
        using StringContent body = new StringContent(JsonUtility.ToJson(new Ask { client = id, text = text, web = web }), System.Text.Encoding.UTF8, "application/json");
        using HttpResponseMessage response = await http.PostAsync("chat", body, token);
        response.EnsureSuccessStatusCode();
        Reply fetched = JsonUtility.FromJson<Reply>(await response.Content.ReadAsStringAsync());
        // A service error string becomes the exception message, which Update shows as Failure.
        if (fetched == null || !string.IsNullOrEmpty(fetched.error)) throw new IOException(fetched != null ? fetched.error : "No llegó una respuesta de Cortana.");
        if (fetched.messages == null || fetched.messages.Length == 0) throw new IOException("Respuesta vacía.");
        CortanaLocalChat.Message assistant = fetched.messages[fetched.messages.Length - 1];
        // For web queries, each source is appended as a "title — url" line under a heading.
        if (web && fetched.sources != null && fetched.sources.Length > 0)
        {
            assistant.content += "\n\nFuentes de la consulta:\n";
            foreach (Source source in fetched.sources) assistant.content += source.title + " — " + source.url + "\n";
        }
        // Wraps the last message as choices[0].message, the shape Update's Response type reads.
        Compatible compatible = new Compatible { choices = new[] { new Choice { message = assistant } } };
        return JsonUtility.ToJson(compatible);
    }

    public async Task Cancel()
    {
        // Posted without the caller's token, and any failure is ignored, so cancelling never
        // throws into the UI.
        if (http == null) return;
        try
        {
            using StringContent body = new StringContent(JsonUtility.ToJson(new Lease { client = id }), System.Text.Encoding.UTF8, "application/json");
            using HttpResponseMessage ignored = await http.PostAsync("cancel", body);
        }
        catch { }
    }

    public void Dispose()
    {
        HttpClient client = http;
        // http is cleared first, so Connected reads false at once while the old client is released
        // in the background.
        http = null;
        if (client != null) Release(client);
    }

    /// <summary>
    /// Posts cancel and then release for this id in that order, and disposes the old client in the
    /// finally block even if either request fails.
    /// </summary>
    async void Release(HttpClient previous)
    {
        try
        {
            foreach (string endpoint in new[] { "cancel", "release" })
            {
                using StringContent body = new StringContent(JsonUtility.ToJson(new Lease { client = id }), System.Text.Encoding.UTF8, "application/json");
                using HttpResponseMessage ignored = await previous.PostAsync(endpoint, body);
            }
        }
        catch { }
        finally { previous.Dispose(); }
    }
}
