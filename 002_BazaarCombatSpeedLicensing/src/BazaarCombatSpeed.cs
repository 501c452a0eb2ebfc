/*
 * Speeds up combat by patching the game's SetSpeed with a Harmony prefix that multiplies the
 * requested speed, while a scene-persistent runner handles hotkeys, Patreon login, token refresh
 * and on-screen messages. Awake binds the config entries, installs the prefix and creates the
 * runner. The runner's Start then reads the saved token and either applies it, refreshes it or
 * prompts for login. The prefix and the runner share static state: Active gates any change, Cap
 * limits the result and Multiplier holds the chosen step. Verified tokens reach that state only
 * through Apply.
 */
using System;
using System.Collections;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.InputSystem;
using BazaarCombatSpeedLicensing;

/// <summary>
/// Bazaar Combat Speed: ускоряет бой, дописывая множитель к скорости,
/// которую игра передаёт в TheBazaar.CombatSimHandler.SetSpeed.
/// Потолок множителя задаёт токен активации, полученный после входа через Patreon.
/// </summary>
[BepInPlugin(Guid, "Bazaar Combat Speed", BuildInfo.Version)]
public class BazaarCombatSpeed : BaseUnityPlugin
{
    /// <summary>
    /// Serves as both the BepInEx plugin id and the Harmony instance id.
    /// </summary>
    public const string Guid = "bazaar.combatspeed";

    internal static ConfigEntry<string> TokenEntry;
    internal static ConfigEntry<float> Multiplier;
    internal static ConfigEntry<Key> KeyUp, KeyDown, KeyLogin;
    internal static ConfigEntry<bool> ShowOverlay;

    internal static ManualLogSource Log;
    /// <summary>
    /// Written by the runner and read by the prefix on every SetSpeed call; stays false until Apply
    /// accepts a token whose max is above 1.01.
    /// </summary>
    internal static volatile bool Active;
    /// <summary>максимальный множитель, который даёт подписка; задаётся сервером вместе с токеном</summary>
    internal static float Cap = 1f;

    private void Awake()
    {
        Log = Logger;
        TokenEntry = Config.Bind("Activation", "Token", "",
            "Токен активации (заполняется автоматически после входа через Patreon по F9)");
        Multiplier = Config.Bind("General", "CombatMultiplier", 2f,
            "Множитель скорости боя. Меняется в игре стрелками.");
        ShowOverlay = Config.Bind("General", "ShowOverlay", true,
            "Показывать надпись при смене скорости");
        KeyUp   = Config.Bind("Hotkeys", "SpeedUp",   Key.UpArrow,   "Клавиша: ускорить");
        KeyDown = Config.Bind("Hotkeys", "SpeedDown", Key.DownArrow, "Клавиша: замедлить");
        KeyLogin = Config.Bind("Hotkeys", "Login",    Key.F9,        "Клавиша: войти через Patreon");

        // The target is looked up by name at runtime; when the result is null the prefix is not
        // installed and PatchOk tells the runner, which then skips token handling and refuses
        // login.
        MethodInfo target = AccessTools.Method(AccessTools.TypeByName("TheBazaar.CombatSimHandler"), "SetSpeed");
        if (target == null)
            Logger.LogError("Не найден TheBazaar.CombatSimHandler.SetSpeed — вероятно, игра обновилась.");
        else
            new Harmony(Guid).Patch(target,
                prefix: new HarmonyMethod(typeof(BazaarCombatSpeed), nameof(BeforeSetSpeed)));

        GameObject go = new GameObject("BazaarCombatSpeed");
        // HideAndDontSave together with DontDestroyOnLoad keeps the runner alive across scene
        // loads, so hotkeys, refresh timers and the overlay keep running.
        go.hideFlags = HideFlags.HideAndDontSave;
        DontDestroyOnLoad(go);
        // This is set immediately after AddComponent and before Unity calls Start, so Start
        // already sees the final value.
        go.AddComponent<SpeedRunner>().PatchOk = target != null;
    }

    /// <summary>
    /// Множитель дописывается к скорости боя, результат ограничен потолком подписки.
    /// Пауза (скорость 0) не трогается.
    /// </summary>
    private static void BeforeSetSpeed(ref float speed)
    {
        // Zero or negative speed (pause) and any call made while inactive pass through with the
        // game's own value.
        if (!Active || speed <= 0f) return; // без активации и на паузе — как в игре
        // The cap applies to the product. For example, speed 2, Multiplier 2.5 and Cap 4 give
        // min(5, 4) = 4. A game speed already above Cap is also brought down to Cap. Multiplier is
        // floored at 0.1 and Cap at 1.
        speed = Mathf.Min(speed * Mathf.Max(0.1f, Multiplier.Value), Mathf.Max(1f, Cap));
    }
}

/// <summary>Опрос F9 и надпись: переживает смену сцен, живёт в том же потоке, что и патч.</summary>
public class SpeedRunner : MonoBehaviour
{
    /// <summary>
    /// This is the longest gap between refreshes; Apply shortens it when the token expires sooner.
    /// </summary>
    private const float RefreshEverySeconds = 6 * 3600f;
    private const string Site = "https://activation-server.example";
    /// <summary>
    /// Ed25519 public key in base64, passed to ServerToken.TryRead for every token check.
    /// </summary>
    private const string Pub = "Q24UA1aJGqEVALmKimLbyESWh+xQDzxU4oF0L7yZO5o=";

    /// <summary>
    /// An ascending ladder; Change moves one entry at a time using a 0.01 tolerance, and 32 is its
    /// top.
    /// </summary>
    private static readonly float[] Steps = { 1f, 1.5f, 2f, 2.5f, 3f, 4f, 5f, 6f, 8f, 10f, 12f, 16f, 20f, 24f, 32f };

    public bool PatchOk;
    /// <summary>
    /// _device is the hex hash from DeviceId, sent at login and compared with the token's dev
    /// field. _pauseNote is non-null only while a valid token's tier has the speed-up paused.
    /// </summary>
    private string _device, _pauseNote;
    private string _tier = "";          // Patreon-tier name from the last token, показывается на оверлее
    /// <summary>
    /// Checked every frame in Update, so the speed-up stops the moment the token lapses, even if no
    /// refresh has succeeded.
    /// </summary>
    private DateTime _tokenExpUtc;
    /// <summary>
    /// These flags keep Login and Refresh from running as overlapping coroutines.
    /// </summary>
    private bool _refreshing, _loggingIn;
    /// <summary>
    /// Measured in Time.unscaledTime seconds, so game pauses or time scaling do not delay
    /// refreshes.
    /// </summary>
    private float _nextRefresh;
    private string _overlay;
    private float _overlayUntil;
    private GUIStyle _style, _shadow;

    private static ManualLogSource Log { get { return BazaarCombatSpeed.Log; } }

    private void Start()
    {
        _device = DeviceId();
        if (!PatchOk)
        {
            Show("Bazaar Combat Speed: игра обновилась, мод нужно обновить", 10f);
            return;
        }

        string token;
        TokenInfo t;
        string reason;
        // A valid token is applied and then refreshed in the background. A saved but expired token
        // gets a startup refresh, which may bring a new one. Anything else shows the login hint.
        if (ServerToken.TryRead(token = BazaarCombatSpeed.TokenEntry.Value, Pub, _device, out t, out reason))
        {
            Apply(t);
            ShowStatus();
            StartCoroutine(Refresh(false));
        }
        else if (!string.IsNullOrEmpty(token) && reason == "expired")
            StartCoroutine(Refresh(true));
        else
        {
            // The warning appears only for a non-empty token that failed for another reason: "bad"
            // (format, signature or fields) or "device".
            if (!string.IsNullOrEmpty(token)) Log.LogWarning("Токен не принят: " + reason);
            ShowLoginHint(10f);
        }
    }

    private void Update()
    {
        Keyboard kb = Keyboard.current;
        if (kb != null)
            try
            {
                // The else-if chain handles at most one hotkey per frame, with login taking
                // priority over the arrow keys.
                if (kb[BazaarCombatSpeed.KeyLogin.Value].wasPressedThisFrame) { if (!_loggingIn && PatchOk) StartCoroutine(Login()); }
                else if (kb[BazaarCombatSpeed.KeyUp.Value].wasPressedThisFrame) Change(+1);
                else if (kb[BazaarCombatSpeed.KeyDown.Value].wasPressedThisFrame) Change(-1);
            }
            catch (ArgumentOutOfRangeException) { /* Key.None и служебные значения — пропускаем */ }

        // Only Active is cleared here; the token stays saved, so the refresh check below can still
        // renew it.
        if (BazaarCombatSpeed.Active && DateTime.UtcNow > _tokenExpUtc)
        {
            BazaarCombatSpeed.Active = false;
            Log.LogInfo("Срок токена истёк — жду обновления с сервера");
        }

        bool hasToken = !string.IsNullOrEmpty(BazaarCombatSpeed.TokenEntry.Value);
        // Without a saved token there is nothing to refresh, so the mod stays idle until login.
        if (hasToken && !_refreshing && !_loggingIn && Time.unscaledTime > _nextRefresh)
            StartCoroutine(Refresh(false));
    }

    private void Change(int dir)
    {
        // While inactive, the arrow keys only show the pause note or, unless a login is underway,
        // the login hint.
        if (!BazaarCombatSpeed.Active)
        {
            if (_pauseNote != null) Show(_pauseNote, 6f);
            else if (!_loggingIn) ShowLoginHint(5f);
            return;
        }

        float cur = BazaarCombatSpeed.Multiplier.Value;
        float cap = BazaarCombatSpeed.Cap;
        float next = cur;
        if (dir > 0)
        {
            // Takes the first step above the current value, e.g. 2.2 becomes 2.5 and 2 becomes
            // 2.5.
            foreach (float s in Steps)
                if (s > cur + 0.01f) { next = s; break; }
            // This branch catches moving past the cap or having no higher step (next == cur at 32
            // or above). For example, cur 5 with cap 5 finds 6, which exceeds 5.01, so the value
            // stays at 5.
            if (next > cap + 0.01f || next == cur)
            {
                // This also pulls an out-of-range config value into range, e.g. cur 10 with cap 8
                // becomes 8.
                next = Mathf.Min(Mathf.Max(cur, 1f), cap);
                BazaarCombatSpeed.Multiplier.Value = next;
                Show("x" + Fmt(next) + " — максимум для уровня «" + _tier + "»" + UpsellText(), 3.5f);
                return;
            }
        }
        else
        {
            // Takes the largest step below the current value; at 1 or below nothing qualifies, so
            // next stays equal to cur.
            for (int i = Steps.Length - 1; i >= 0; i--)
                if (Steps[i] < cur - 0.01f) { next = Steps[i]; break; }
        }
        BazaarCombatSpeed.Multiplier.Value = next;
        Show("x" + Fmt(next) + " ускорение", 1.8f);
    }

    /// <summary>призыв к повышению уровня — пока потолок ниже x32</summary>
    private string UpsellText()
    {
        return BazaarCombatSpeed.Cap >= 32f ? "" : "\nБольше — на Patreon автора";
    }

    private void Apply(TokenInfo info)
    {
        // A MaxSpeed below 1 still yields Cap 1, so the prefix can never cap the game's speed
        // below 1.
        BazaarCombatSpeed.Cap = Mathf.Max(1f, info.MaxSpeed);
        _tier = info.Tier;
        _tokenExpUtc = info.ExpiresUtc;
        // Schedules the next refresh 5 s after expiry, clamped to between 30 s and six hours.
        // Expiry in 100 s gives 105 s; expiry in 10 s gives 15 s, raised to 30 s; expiry in two
        // days gives 21600 s.
        double toExpiry = (info.ExpiresUtc - DateTime.UtcNow).TotalSeconds + 5.0;
        _nextRefresh = Time.unscaledTime + (float)Math.Max(30.0, Math.Min(RefreshEverySeconds, toExpiry));

        // A valid token with max at or below 1.01 pauses the tier: the speed-up stays off, but the
        // token is kept and refreshed.
        if (info.MaxSpeed <= 1.01f)
        {
            BazaarCombatSpeed.Active = false;
            _pauseNote = string.IsNullOrEmpty(info.Note)
                ? "Ускорение боёв сейчас недоступно для вашего уровня" : info.Note;
            Log.LogInfo("Пауза уровня «" + info.Tier + "» до " + info.ExpiresUtc.ToLocalTime().ToString("dd.MM.yyyy HH:mm") + ": " + _pauseNote);
        }
        else
        {
            _pauseNote = null;
            BazaarCombatSpeed.Active = true;
            // Keeps the stored multiplier within a lowered cap, e.g. 8 with a new cap of 4 becomes
            // 4.
            if (BazaarCombatSpeed.Multiplier.Value > BazaarCombatSpeed.Cap)
                BazaarCombatSpeed.Multiplier.Value = BazaarCombatSpeed.Cap;
            Log.LogInfo("Активно: уровень «" + info.Tier + "», до x" + Fmt(info.MaxSpeed) + ", токен до " + info.ExpiresUtc.ToLocalTime().ToString("dd.MM.yyyy HH:mm"));
        }
    }

    private void ShowStatus()
    {
        if (BazaarCombatSpeed.Active)
            Show("Ускорение боёв: x" + Fmt(BazaarCombatSpeed.Multiplier.Value) + "   (↑/↓, до x" + Fmt(BazaarCombatSpeed.Cap) + ")", 5f);
        else if (_pauseNote != null)
            Show(_pauseNote, 10f);
    }

    /// <summary>
    /// Clearing the saved token stops Update from refreshing and makes the next Start show the
    /// login hint.
    /// </summary>
    private void Deactivate(string message)
    {
        BazaarCombatSpeed.Active = false;
        _pauseNote = null;
        BazaarCombatSpeed.TokenEntry.Value = "";
        Show("Ускорение боёв отключено: " + message, 10f);
    }

    /// <summary>
    /// The token is saved to config only after it verifies; on failure the config and all state
    /// stay as they were.
    /// </summary>
    private bool AcceptToken(string token)
    {
        TokenInfo t;
        string reason;
        if (!ServerToken.TryRead(token, Pub, _device, out t, out reason))
        {
            Log.LogError("Сервер прислал токен, который не прошёл проверку: " + reason);
            return false;
        }
        BazaarCombatSpeed.TokenEntry.Value = token;
        Apply(t);
        return true;
    }

    // ----- сеть: только UnityWebRequest, без сторонних зависимостей -----

    private IEnumerator Login()
    {
        _loggingIn = true;
        // The server ties the browser login to this session id, and the poll below asks for its
        // result.
        string sid = RandomId();
        string url = Site + "/login?sid=" + sid + "&dev=" + _device
            + "&name=" + Uri.EscapeDataString(SystemInfo.deviceName ?? "ПК");
        Application.OpenURL(url);
        Show("Войдите в Patreon в открывшемся браузере…\n(F9 — открыть ещё раз)", 600f);

        // Polls every 2 s of real time for up to 600 s; WaitForSecondsRealtime is unaffected by
        // the game's time scale.
        float giveUp = Time.unscaledTime + 600f;
        while (Time.unscaledTime < giveUp)
        {
            yield return new WaitForSecondsRealtime(2f);
            string body = null; long code = 0;
            // Yielding the nested coroutine waits until Get finishes, and its callback fills code
            // and body.
            yield return Get(Site + "/poll?sid=" + sid, (c, b) => { code = c; body = b; });

            // Transport or HTTP failures and any status other than ok or error (e.g. still
            // waiting) just continue polling.
            if (code != 200 || body == null) continue;
            string status = ServerToken.JsonField(body, "status");
            if (status == "ok")
            {
                if (AcceptToken(ServerToken.JsonField(body, "token")))
                {
                    if (BazaarCombatSpeed.Active)
                        Show("✔ Patreon подключён: уровень «" + _tier + "», до x" + Fmt(BazaarCombatSpeed.Cap)
                            + "\n↑/↓ — скорость боя", 6f);
                    else
                        Show("✔ Patreon подключён.\n" + _pauseNote, 10f);
                }
                else
                    Show("Не удалось активировать мод (неверный ответ сервера)", 8f);
                // _loggingIn is cleared on every exit path, so F9 can start a new login.
                _loggingIn = false;
                yield break;
            }
            if (status == "error")
            {
                Show("Вход не удался: " + ServerToken.JsonField(body, "message"), 10f);
                _loggingIn = false;
                yield break;
            }
        }
        Show("Время входа истекло. Нажмите F9, чтобы попробовать снова", 8f);
        _loggingIn = false;
    }

    private IEnumerator Refresh(bool startup)
    {
        // Moving the deadline first stops Update from launching another refresh while this request
        // is pending, including when the guard below returns early.
        _nextRefresh = Time.unscaledTime + RefreshEverySeconds; // на случай затяжки запроса
        string token = BazaarCombatSpeed.TokenEntry.Value;
        if (string.IsNullOrEmpty(token) || _refreshing) yield break;
        _refreshing = true;

        string body = null; long code = 0;
        yield return Post(Site + "/refresh", "{\"token\":\"" + token + "\"}", (c, b) => { code = c; body = b; });
        _refreshing = false;

        // Get and Post report code 0 for any failed request, so network and HTTP errors both land
        // here.
        if (code != 200 || body == null)
        {
            // сеть или сервер недоступны: работающий мод не выключается
            _nextRefresh = Time.unscaledTime + 600f;   // повтор через 10 минут вместо длинного ожидания
            if (startup) Show("Ускорение боёв: нет связи с сервером активации. Проверьте интернет", 8f);
            yield break;
        }
        string status = ServerToken.JsonField(body, "status");
        if (status == "ok")
        {
            float prevCap = BazaarCombatSpeed.Cap;
            bool wasActive = BazaarCombatSpeed.Active;
            bool wasPaused = _pauseNote != null;
            // If a returned token fails verification, the current state stays and the six-hour
            // deadline set above applies.
            if (!AcceptToken(ServerToken.JsonField(body, "token"))) yield break;
            // The status is shown only at startup or when active or paused changed; otherwise a
            // message appears only if the cap moved.
            if (startup || wasActive != BazaarCombatSpeed.Active || wasPaused != (_pauseNote != null))
                ShowStatus();
            else if (BazaarCombatSpeed.Active && Math.Abs(prevCap - BazaarCombatSpeed.Cap) > 0.01f)
                Show("Уровень Patreon изменился: теперь до x" + Fmt(BazaarCombatSpeed.Cap), 6f);
        }
        else if (status == "error")
        {
            string code2 = ServerToken.JsonField(body, "code");
            // Error code "server" retries in 10 minutes and keeps the mod running; any other error
            // code deactivates the mod and clears the token.
            if (code2 == "server") _nextRefresh = Time.unscaledTime + 600f;
            else Deactivate(ServerToken.JsonField(body, "message"));
        }
    }

    private IEnumerator Get(string url, Action<long, string> done)
    {
        using (UnityWebRequest r = UnityWebRequest.Get(url))
        {
            // The timeout is in seconds; once it passes, the request fails and the caller receives
            // code 0.
            r.timeout = 15;
            yield return r.SendWebRequest();
            done(r.result == UnityWebRequest.Result.Success ? r.responseCode : 0, r.downloadHandler != null ? r.downloadHandler.text : null);
        }
    }

    private IEnumerator Post(string url, string json, Action<long, string> done)
    {
        using (UnityWebRequest r = new UnityWebRequest(url, "POST"))
        {
            r.uploadHandler = new UploadHandlerRaw(System.Text.Encoding.UTF8.GetBytes(json));
            r.downloadHandler = new DownloadHandlerBuffer();
            r.SetRequestHeader("Content-Type", "application/json");
            r.timeout = 15;
            yield return r.SendWebRequest();
            done(r.result == UnityWebRequest.Result.Success ? r.responseCode : 0, r.downloadHandler.text);
        }
    }

    // ----- идентификаторы -----

    private static string DeviceId()
    {
        using (var sha = System.Security.Cryptography.SHA256.Create())
        {
            // Hashes Unity's device identifier with a fixed suffix into 64 lowercase hex
            // characters, stable per machine; TryRead compares it case-insensitively.
            byte[] h = sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(SystemInfo.deviceUniqueIdentifier + "|bazaar-combat-speed"));
            var sb = new System.Text.StringBuilder(64);
            foreach (byte b in h) sb.Append(b.ToString("x2"));
            return sb.ToString();
        }
    }

    /// <summary>случайнее Guid: у того версии 4 случайны только 122 бита, sid — опознавательный код прямо в браузерном адресе</summary>
    private static string RandomId()
    {
        // 18 random bytes encode to exactly 24 base64 characters with no padding, which are then
        // made URL-safe.
        byte[] b = new byte[18];
        using (var rng = System.Security.Cryptography.RandomNumberGenerator.Create()) rng.GetBytes(b);
        return Convert.ToBase64String(b).Replace('+', '-').Replace('/', '_').TrimEnd('=');
    }

    /// <summary>
    /// "0.#" with invariant culture gives "2" for 2 and "1.5" for 1.5, always using a dot.
    /// </summary>
    private static string Fmt(float v) { return v.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture); }

    // ----- оверлей -----

    private void ShowLoginHint(float seconds)
    {
        // The key name comes from the enum value's ToString, e.g. F9.
        Show("Ускорение боёв: нажмите " + BazaarCombatSpeed.KeyLogin.Value + ", чтобы войти через Patreon", seconds);
    }

    private void Show(string text, float seconds)
    {
        // Only one message is kept; a new one replaces the old one and restarts its timer.
        _overlay = text;
        _overlayUntil = Time.unscaledTime + seconds;
    }

    private void OnGUI()
    {
        if (_overlay == null || Time.unscaledTime > _overlayUntil) return;
        // With the overlay turned off, messages are still drawn while inactive or logging in, so
        // login and pause hints stay visible.
        if (!BazaarCombatSpeed.ShowOverlay.Value && BazaarCombatSpeed.Active && !_loggingIn) return;

        // GUI.skin is only usable inside OnGUI, so the styles are created lazily on the first
        // draw.
        if (_style == null)
        {
            _style = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.UpperCenter, fontStyle = FontStyle.Bold, wordWrap = true };
            _shadow = new GUIStyle(_style);
        }
        // подпись подгоняется под высоту экрана
        int size = Mathf.Clamp(Screen.height / 26, 16, 56);
        // The font scales with screen height, e.g. 1080 / 26 = 41, clamped to between 16 and 56.
        _style.fontSize = _shadow.fontSize = size;
        // Fades out over the last 0.4 s: with 0.2 s left, alpha is 0.5.
        float alpha = Mathf.Clamp01((_overlayUntil - Time.unscaledTime) / 0.4f);
        _style.normal.textColor = new Color(1f, 0.85f, 0.35f, alpha);
        _shadow.normal.textColor = new Color(0f, 0f, 0f, alpha * 0.8f);

        var rect = new Rect(Screen.width * 0.1f, Screen.height * 0.10f, Screen.width * 0.8f, size * 4f);
        // The shadow is drawn first, offset by 2 px, so the coloured text lands on top of it.
        GUI.Label(new Rect(rect.x + 2, rect.y + 2, rect.width, rect.height), _overlay, _shadow);
        GUI.Label(rect, _overlay, _style);
    }
}
