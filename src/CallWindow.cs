/*
 * Hosts one call's media page in a WebView2 control and relays messages between that page and the
 * bridge client. When the window loads, InitializeAsync builds a restricted browser that can load
 * only a local page from a virtual host. The page's "ready" message turns on Send and replays the
 * current state. Then either the supplied begin delegate or an "answer" from the page calls
 * Prepare, which allows microphone and camera grants. The page's "prepared" reply then starts or
 * answers the call through the bridge, and Update pushes each new call snapshot to the page. Media
 * packets travel in both directions, and Fail and window closing both stop media and end the call
 * on the bridge.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace PeerChat;

sealed class CallWindow : Window {
  public string Target { get; }
  public string ContactName => name;
  public string Mode => mode;
  public bool IsGroup => Target.StartsWith("group:", StringComparison.Ordinal);
  public bool Ended { get; private set; }
  /// <summary>
  /// An ended window always reports "ended". Without an object snapshot, or with a null state, the
  /// value falls back to "preparing".
  /// </summary>
  public string State => Ended ? "ended" : call.ValueKind == JsonValueKind.Object && call.GetProperty("state").GetString() is { } value ? value : "preparing";
  public bool Incoming => call.ValueKind == JsonValueKind.Object && call.GetProperty("direction").GetString() == "incoming" && State == "ringing";
  /// <summary>
  /// Counts only active participants, so states joined, invited and reconnecting give 2. Gives 0
  /// when there is no object snapshot or no participants array.
  /// </summary>
  public int ParticipantCount => call.ValueKind != JsonValueKind.Object || !call.TryGetProperty("participants", out JsonElement participants) ? 0 : participants.EnumerateArray().Count(static p => p.GetProperty("state").GetString() is "joined" or "connected" or "reconnecting");
  public event Action? CallStateChanged;
  public event Action? ChatRequested;
  /// <summary>
  /// Navigation, message-source and permission checks all compare against this origin.
  /// </summary>
  const string Origin = "https://peerchat-call.local";
  readonly BridgeClient bridge;
  readonly string name;
  readonly string mode;
  readonly string profileDirectory;
  readonly Func<Task<JsonElement>>? begin;
  readonly WebView2 view = new();
  readonly TextBlock fallback = new() { Text = "Opening call controls…", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(28), Foreground = Brushes.White };
  /// <summary>
  /// Latest call snapshot. It stays default, with an Undefined kind, until a snapshot is given,
  /// which the checks below test for.
  /// </summary>
  JsonElement call;
  bool pageReady;
  bool closed;
  /// <summary>
  /// mediaAllowed gates camera and microphone grants and outgoing media. preparing and starting
  /// make Prepare and the start step run at most once.
  /// </summary>
  bool mediaAllowed;
  bool preparing;
  bool starting;
  /// <summary>
  /// Number of media packets awaiting the bridge. It is capped at six in MessageReceived.
  /// </summary>
  int mediaPending;

  public string CallId => call.ValueKind == JsonValueKind.Object && call.TryGetProperty("id", out var value) ? value.GetString() ?? "" : "";

  public CallWindow(BridgeClient bridge, string target, string name, string mode, string profileDirectory, JsonElement call, Func<Task<JsonElement>>? begin = null) {
    this.bridge = bridge;
    Target = target;
    this.name = name;
    this.mode = mode;
    this.profileDirectory = profileDirectory;
    this.call = call;
    this.begin = begin;
    Title = (mode == "video" ? "Video" : "Voice") + " call — " + name;
    Width = IsGroup ? 900 : 760;
    Height = 700;
    MinWidth = 500;
    MinHeight = 480;
    Background = new SolidColorBrush(Color.FromRgb(21, 29, 43));
    WindowStartupLocation = WindowStartupLocation.CenterOwner;
    Grid container = new();
    container.Children.Add(fallback);
    container.Children.Add(view);
    Content = container;
    Loaded += async (_, _) => await InitializeAsync();
    // Ends the call on the bridge without awaiting if an id is known. Failures are ignored by
    // EndQuietly.
    Closed += (_, _) => {
      closed = true;
      mediaAllowed = false;
      view.Dispose();
      if (CallId.Length > 0) _ = EndQuietly(CallId);
    };
  }

  async Task InitializeAsync() {
    try {
      // Throws WebView2RuntimeNotFoundException when the runtime is absent, which leads to the
      // install message below.
      CoreWebView2Environment.GetAvailableBrowserVersionString();
      var options = new CoreWebView2EnvironmentOptions("--autoplay-policy=no-user-gesture-required --disable-renderer-backgrounding --disable-background-timer-throttling");
      var env = await CoreWebView2Environment.CreateAsync(null, Path.Combine(profileDirectory, "call-webview"), options);
      // The window can close while environment creation is awaited, so setup stops instead of
      // touching a disposed view.
      if (closed) return;
      await view.EnsureCoreWebView2Async(env);
      if (closed) return;
      var core = view.CoreWebView2;
      core.Settings.AreDevToolsEnabled = false;
      core.Settings.AreDefaultContextMenusEnabled = false;
      core.Settings.AreHostObjectsAllowed = false;
      core.Settings.IsStatusBarEnabled = false;
      // With Deny, only pages on the virtual host itself can load these assets.
      core.SetVirtualHostNameToFolderMapping("peerchat-call.local", Path.Combine(AppContext.BaseDirectory, "CallAssets"), CoreWebView2HostResourceAccessKind.Deny);
      core.NavigationStarting += (_, e) => {
        // Only the single call page may load. Any other navigation, including link clicks, is
        // cancelled.
        if (e.Uri != Origin + "/index.html") e.Cancel = true;
      };
      core.NewWindowRequested += (_, e) => e.Handled = true;
      core.DownloadStarting += (_, e) => e.Cancel = true;
      core.PermissionRequested += (_, e) => {
        // Grants are not remembered, so each request is checked again against the current flags.
        e.SavesInProfile = false;
        // The microphone is allowed only after Prepare, from this origin, while the window is
        // open. The camera is also allowed only for video calls.
        bool allowed = !closed && mediaAllowed && e.Uri.StartsWith(Origin + "/", StringComparison.Ordinal) &&
                       (e.PermissionKind == CoreWebView2PermissionKind.Microphone || (mode == "video" && e.PermissionKind == CoreWebView2PermissionKind.Camera));
        e.State = allowed ? CoreWebView2PermissionState.Allow : CoreWebView2PermissionState.Deny;
      };
      core.WebMessageReceived += MessageReceived;
      core.ProcessFailed += (_, _) => Fail("The call media process stopped. Close this window and try calling again.");
      core.NavigationCompleted += (_, e) => {
        if (!e.IsSuccess) Fail("Unable to load the local call controls.");
      };
      core.Navigate(Origin + "/index.html");
    } catch (WebView2RuntimeNotFoundException) {
      Fail("Voice and video calls need Microsoft Edge WebView2 Runtime. Install the included runtime from the prerequisites folder, then reopen Peer Chat. Text chat is still available.");
    } catch (Exception error) {
      Fail(error.Message);
    }
  }

  void Send(object message) {
    // Messages sent before the page reports ready are dropped. The "ready" handler replays state
    // so nothing needed is lost.
    if (pageReady && !closed) view.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(message));
  }

  public void Update(JsonElement value) {
    // Once ended, snapshots that are not "ended" are ignored, so a late update cannot revive the
    // call. Non-object values are still stored but not sent.
    if (closed || Ended && value.ValueKind == JsonValueKind.Object && value.GetProperty("state").GetString() != "ended") return;
    call = value;
    if (value.ValueKind != JsonValueKind.Object) return;
    string? state = value.GetProperty("state").GetString();
    if (state == "ended") {
      mediaAllowed = false;
      Ended = true;
    }
    Send(new {
      type = "state",
      name,
      mode,
      state,
      group = IsGroup,
      participants = value.TryGetProperty("participants", out var participants) ? (JsonElement?)participants : null,
      direction = value.GetProperty("direction").GetString(),
      reason = value.TryGetProperty("reason", out var reason) ? reason.GetString() : null
    });
    CallStateChanged?.Invoke();
  }

  public void Media(JsonElement packet) {
    // Drops packets for any other call, or when this window has no call id yet.
    if (closed || CallId.Length == 0 || packet.GetProperty("id").GetString() != CallId) return;
    Send(new { type = "media", packet });
  }

  void Prepare() {
    if (preparing || closed || Ended) return;
    preparing = true;
    mediaAllowed = true;
    Send(new { type = "prepare", mode, group = IsGroup });
  }

  async void MessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e) {
    // Messages from another source or larger than 360,000 characters are ignored before parsing.
    if (closed || e.Source != Origin + "/index.html" || e.WebMessageAsJson.Length > 360_000) return;
    try {
      using var document = JsonDocument.Parse(e.WebMessageAsJson);
      JsonElement message = document.RootElement;
      string type = message.GetProperty("type").GetString() ?? "";
      switch (type) {
        case "ready":
          pageReady = true;
          fallback.Visibility = Visibility.Collapsed;
          if (call.ValueKind == JsonValueKind.Object) Update(call);
          else Send(new { type = "state", name, mode, group = IsGroup, state = "preparing", direction = "outgoing" });
          // With a begin delegate the call is outgoing, so media is prepared at once. Incoming
          // calls wait for the page's "answer".
          if (begin is not null) Prepare();
          return;
        case "answer":
          // Answering counts only for an incoming call that is still ringing.
          if (call.ValueKind == JsonValueKind.Object && call.GetProperty("direction").GetString() == "incoming" && call.GetProperty("state").GetString() == "ringing") Prepare();
          return;
        case "prepared":
          if (!mediaAllowed || starting || Ended) return;
          starting = true;
          // With no begin delegate, the existing call is answered by id. Otherwise begin creates
          // the call.
          JsonElement result = begin is null ? await bridge.CallAsync("answerCall", new { id = CallId }) : await begin();
          if (result.ValueKind != JsonValueKind.Object) return;
          // If the window closed or ended during the await, the call just created is ended instead
          // of shown.
          if (closed || Ended) await EndQuietly(result.GetProperty("id").GetString()!);
          else Update(result);
          return;
        case "media":
          // Applies backpressure: with six packets in flight, further packets are refused with a
          // failed ack.
          if (!mediaAllowed || CallId.Length == 0 || mediaPending >= 6) {
            Send(new { type = "ack", ok = false });
            return;
          }
          mediaPending++;
          try {
            string id = CallId;
            // Clone detaches the packet from the JsonDocument, which is disposed when the handler
            // returns.
            JsonElement media = message.GetProperty("packet").Clone();
            JsonElement forwarded = await bridge.CallAsync("callMedia", new { id, packet = media });
            // The page sees success only when the bridge returned JSON true.
            Send(new { type = "ack", ok = forwarded.ValueKind == JsonValueKind.True });
          } finally {
            mediaPending--;
          }
          return;
        case "hangup":
          Close();
          return;
        case "chat":
          ChatRequested?.Invoke();
          return;
        case "error":
          Fail(message.GetProperty("message").GetString() ?? "Call media failed");
          return;
      }
    } catch (Exception error) {
      // Parse errors, missing properties and bridge failures all end the call through Fail.
      if (!closed) Fail(error.Message);
    }
  }

  /// <summary>
  /// Turns the window into a static error notice: the browser is hidden, the message is shown in
  /// the fallback text, and the call is ended on the bridge.
  /// </summary>
  void Fail(string message) {
    if (closed) return;
    mediaAllowed = false;
    Ended = true;
    Send(new { type = "stop" });
    view.Visibility = Visibility.Collapsed;
    fallback.Text = message + "\n\nClose this call window to return to your conversation.";
    fallback.Visibility = Visibility.Visible;
    if (CallId.Length > 0) _ = EndQuietly(CallId);
    CallStateChanged?.Invoke();
  }

  async Task EndQuietly(string id) {
    // Errors are swallowed because this runs during closing or failure, when nothing can report
    // them.
    try { await bridge.CallAsync("endCall", new { id }); } catch { }
  }
}
