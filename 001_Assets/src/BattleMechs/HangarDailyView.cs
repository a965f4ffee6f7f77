/*
 * Shows the daily-reward button, runs the claim and animates the payout. Claim records every
 * balance before asking the mode to claim. On success it stores the gain for each currency, the
 * claim time and the click point. DrawCoins and DisplayBalance both read that shared state during
 * the flight window: coins fly toward WalletTargets while the shown balances climb from their old
 * values. A refused claim only sets a notice, which DrawButton prints under the button for 4
 * seconds. All drawing uses IMGUI calls, so these methods run inside OnGUI.
 */
using System;
using UnityEngine;

/// <summary>
/// Botón de la recompensa diaria. Al reclamarla, las monedas vuelan desde el botón hasta cada saldo de la cartera
/// (WalletTargets: Ferrones, Pulsos, Lanratixes, Forja) y los saldos mostrados cuentan hasta el valor nuevo.
/// </summary>
public class HangarDailyView : MonoBehaviour
{
    /// <summary>
    /// The index of each key is shared with before, gained, CoinColors and WalletTargets, so these
    /// arrays must keep the same order.
    /// </summary>
    public static readonly string[] Currencies = { "copper", "silver", "gold", "forge" };
    static readonly Color[] CoinColors = { new Color(.84f, .54f, .33f), new Color(.66f, .83f, 1), new Color(1, .78f, .34f), new Color(.83f, .7f, 1) };
    public const float FlightSeconds = 1.4f;
    /// <summary>
    /// Screen-space end points, one per currency in Currencies order; while null, no coins are
    /// drawn.
    /// </summary>
    public Vector2[] WalletTargets { get; set; }
    readonly int[] before = new int[4], gained = new int[4];
    /// <summary>
    /// claimedAt starts far in the past so Flying is false until the first claim; animated is the
    /// profile instance that the gains belong to.
    /// </summary>
    float claimedAt = -100f; Vector2 origin; HangarProfile animated;
    string notice = ""; float noticeUntil;
    static Texture2D coin; static Font font;

    /// <summary>
    /// True for 1.65 s after a claim, measured in unscaled time so a changed time scale does not
    /// stretch or freeze it.
    /// </summary>
    bool Flying => Time.unscaledTime - claimedAt < FlightSeconds + .25f;

    /// <summary>Saldo a mostrar: durante el vuelo de las monedas cuenta desde el saldo anterior.</summary>
    public int DisplayBalance(HangarProfile profile, string currency)
    {
        int balance = profile != null ? profile.Balance(currency) : 0;
        int index = Array.IndexOf(Currencies, currency);
        // Shows the real balance for an unknown currency, outside the window, for any other
        // profile instance, or when that currency gained nothing.
        if (index < 0 || !Flying || profile != animated || gained[index] == 0) return balance;
        // Each currency starts 0.08 s after the previous one. Example: gold is index 2; 0.86 s
        // after the claim, arrived = (0.86 - 0.16) / 1.4 = 0.5, so 100 plus a gain of 50 shows
        // 125. Min never lets the count exceed the real balance.
        float arrived = Mathf.Clamp01((Time.unscaledTime - claimedAt - index * .08f) / FlightSeconds);
        return Mathf.Min(balance, before[index] + Mathf.RoundToInt(gained[index] * Mathf.SmoothStep(0, 1, arrived)));
    }

    public static string Remaining(HangarProfile profile)
    {
        TimeSpan left = ProgressRewards.DailyRemaining(profile, DateTime.UtcNow);
        // Uses total hours, so a 26-hour wait prints 26:05:09 instead of wrapping at 24.
        return ((int)left.TotalHours).ToString("00") + ":" + left.Minutes.ToString("00") + ":" + left.Seconds.ToString("00");
    }

    public void DrawButton(BeaconMode mode, Rect r, int size)
    {
        HangarProfile profile = mode.Hangar;
        bool ready = ProgressRewards.DailyReady(profile, DateTime.UtcNow);
        string label = ready ? "Recompensa diaria" : "Próxima recompensa · " + Remaining(profile);
        // The button centre becomes the origin of the coin flight.
        if (HangarActionUI.Button(r, label, ready ? new Color(.62f, .36f, .04f) : new Color(.08f, .09f, .13f), size, ready)) Claim(mode, r.center);
        if (Time.unscaledTime < noticeUntil)
        {
            if (font == null) font = Resources.Load<Font>("UI/MenuFont");
            var style = new GUIStyle(GUI.skin.label) { font = font, fontSize = Mathf.Max(12, size - 2), fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, wordWrap = true };
            style.normal.textColor = new Color(1, .78f, .34f);
            GUI.Label(new Rect(r.x - 60, r.yMax + 6, r.width + 120, size * 3.4f), notice, style);
        }
    }

    void Claim(BeaconMode mode, Vector2 from)
    {
        HangarProfile profile = mode.Hangar;
        // The snapshot must be taken before claiming, because each gain is the difference from it.
        for (int i = 0; i < Currencies.Length; i++) before[i] = profile.Balance(Currencies[i]);
        if (!mode.ClaimHangarDaily())
        {
            notice = "Ya reclamaste la recompensa de hoy. Vuelve en " + Remaining(mode.Hangar) + ".";
            noticeUntil = Time.unscaledTime + 4f;
            return;
        }
        // El perfil se guarda como copia nueva tras reclamar: se anima el perfil vigente.
        animated = mode.Hangar;
        // Max keeps a balance that fell from being animated as a negative gain.
        for (int i = 0; i < Currencies.Length; i++) gained[i] = Mathf.Max(0, animated.Balance(Currencies[i]) - before[i]);
        origin = from; claimedAt = Time.unscaledTime;
        notice = mode.DailyRewardMessage; noticeUntil = Time.unscaledTime + 5f;
        Debug.Log("Hangar: " + mode.DailyRewardMessage);
    }

    public void DrawCoins()
    {
        // Draws only on Repaint, so coins render once per frame and not again for layout or input
        // events.
        if (!Flying || WalletTargets == null || Event.current.type != EventType.Repaint) return;
        if (coin == null) coin = Coin();
        Color old = GUI.color;
        for (int i = 0; i < Currencies.Length && i < WalletTargets.Length; i++)
        {
            if (gained[i] == 0) continue;
            for (int k = 0; k < 6; k++)
            {
                // Six coins per currency, each coin starting 0.07 s after the last; a coin is
                // hidden before it starts and once it lands.
                float t = Mathf.Clamp01((Time.unscaledTime - claimedAt - i * .08f - k * .07f) / FlightSeconds);
                if (t <= 0 || t >= 1) continue;
                float eased = Mathf.SmoothStep(0, 1, t);
                // The sine lifts each coin above the straight path (negative y is up on screen),
                // peaking mid-flight at 120 px plus 12 px per coin index.
                Vector2 p = Vector2.Lerp(origin, WalletTargets[i], eased) + Vector2.up * (-Mathf.Sin(t * Mathf.PI) * (120 + k * 12));
                float size = Mathf.Lerp(34, 20, t);
                GUI.color = CoinColors[i];
                GUI.DrawTexture(new Rect(p.x - size * .5f, p.y - size * .5f, size, size), coin);
            }
        }
        GUI.color = old;
    }

    static Texture2D Coin()
    {
        const int size = 32;
        var texture = new Texture2D(size, size, TextureFormat.RGBA32, false) { name = "Moneda de recompensa" };
        var pixels = new Color[size * size];
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                // d is the distance from the texture centre in units of the 15.5-pixel radius.
                // Alpha (1 - d) * 12 fades only the outer edge (d = 0.95 gives 0.6), and pixels
                // past 0.78 get the darker rim; the white shades are tinted later by GUI.color.
                float d = new Vector2(x - 15.5f, y - 15.5f).magnitude / 15.5f;
                float rim = d > .78f ? .72f : 1f;
                pixels[y * size + x] = new Color(rim, rim, rim, Mathf.Clamp01((1 - d) * 12));
            }
        texture.SetPixels(pixels); texture.Apply();
        return texture;
    }
}
