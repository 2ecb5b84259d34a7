/*
 * Declares the window's shared state for every part of the partial class: connection and
 * registration, the current session, open child windows, fixed-access and license flags, and chat
 * and transfer lists. Most fields are read and written only on the UI thread through event
 * handlers and dispatcher callbacks.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using EvteZa.Core;
using EvteZa.Protocol;
using EvteZa.Localization;

namespace EvteZa.Client;

public partial class MainWindow : Window
{
  private readonly RecentSessionStore recentSessions = new(ClientSettings.ProfileFolder);
  /// <summary>
  /// Shared empty grant set used to reset approved and session grants.
  /// </summary>
  private static readonly Grants NoGrants = new(false, false, false, false);
  private readonly Localizer strings;
  private readonly DispatcherTimer pinTimer;
  private readonly Uri server;
  /// <summary>
  /// Replaced, not changed in place, whenever a With... method or a with expression builds new
  /// settings.
  /// </summary>
  private ClientSettings settings;
  private SignalingClient? signaling;
  private Registration? registration;
  private SettingsWindow? settingsWindow;
  private LicenseWindow? licenseWindow;
  private ConsentWindow? consentWindow;
  private SharingWindow? sharingWindow;
  private PeerConnectWindow? peerConnectForm;
  private PeerViewerWindow? peerViewer;
  private OutgoingPeerRequest? outgoingPeer;
  private ActiveHistory? activeHistory;
  private bool recentHistorySaveFailed;
  private bool premiumActive;
  private bool viewingPeer;
  private string? pendingSessionId;
  private string? approvedSessionId;
  private string? participantName;
  private bool participantIsPeer;
  private bool endingSession;
  private bool approvedSessionFileClipboard;
  private bool pinUsable;
  private bool pinVisible;
  private bool serverAction;
  private bool closing;
  private bool allowClose;
  private SessionUpdate? session;
  private Grants approvedGrants = NoGrants;
  private Grants sessionGrants = NoGrants;
  private string? fixedAccessCode;
  /// <summary>
  /// Null means fixed-access requests are not approved automatically; the flag allows file transfer
  /// through the clipboard.
  /// </summary>
  private (Grants Grants, bool FileClipboard)? fixedAccessApproval;
  private readonly List<ChatEntry> _chat = [];
  private readonly ObservableCollection<TransferEntry> transfers = [];
  private RemoteSession? media;
  private bool mediaConnected;
  private bool sendingChat;
  private bool clipboardEnabled;
  private string? receivedClipboard;
  private bool fixedReconnectScheduled;
  /// <summary>
  /// Canceled on close; every command timeout is linked to it, so pending calls stop.
  /// </summary>
  private readonly CancellationTokenSource lifetime = new();

  private sealed record ChatEntry(string Text, bool IsSelf);

  /// <summary>
  /// A transfer list row; only Label raises change notification, so SetLabel must run after the
  /// other properties are updated.
  /// </summary>
  private sealed class TransferEntry(string id) : System.ComponentModel.INotifyPropertyChanged
  {
    public string Id { get; } = id;
    public string Name
    {
      get; set;
    } = "";
    public string State
    {
      get; set;
    } = "";
    public long Size
    {
      get; set;
    }
    public long Transferred
    {
      get; set;
    }
    public string Label
    {
      get; private set;
    } = "";
    public event PropertyChangedEventHandler? PropertyChanged;

    public void SetLabel(string value)
    {
      Label = value;
      PropertyChanged?.Invoke(this, new(nameof(Label)));
    }
  }
}
