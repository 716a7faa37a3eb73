/*
 * Main softphone window. The constructor loads saved codec, credential and audio-device settings,
 * and Loaded may then connect once on its own when all four saved SIP fields are filled. Each
 * connect builds a fresh SipManager whose events are run on the window's thread through
 * Dispatcher.Invoke, where they drive the ringtone player, the incoming-call panel, the status
 * indicator, the log box and the call-history tracker, and most of them finish with
 * UpdateCallControls. _wasInEstablishedCall is set by status texts or by answering, and is read
 * and cleared when a call ends. Closing only hides the window to a tray icon unless
 * ExitApplication ran first, and the audio tests use their own NAudio devices and timers.
 */
using NAudio.Wave;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Forms;
using System.Windows.Threading;
using System.Collections.Generic;
using System.Linq;

namespace Softphone
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// One player serves both incoming and outgoing tones: it is stopped on answer, reject,
        /// cancel, call start, dial end and disconnect, and disposed in OnClosed.
        /// </summary>
        private readonly RingtonePlayer _ringtonePlayer = new();
        /// <summary>
        /// Null until the first connect; each ConnectSip disposes the old instance and replaces it.
        /// UpdateCallControls treats null as "no session, cannot call".
        /// </summary>
        private SipManager? _sipManager;
        /// <summary>
        /// Null if CodecConfig.Load returns null; SaveConfigButton_Click then creates a new one.
        /// </summary>
        private CodecConfig? _codecConfig;
        /// <summary>
        /// Its saved device numbers choose the initial combo selections in LoadAudioDevices, so it
        /// must be loaded first.
        /// </summary>
        private AudioConfig? _audioConfig;
        /// <summary>
        /// The test capture, playback and buffer objects are non-null only while a test runs;
        /// StopTestInput and StopTestAudio dispose them and set them back to null.
        /// </summary>
        private WaveInEvent? _testWaveIn;
        private WaveOutEvent? _testWaveOut;
        private BufferedWaveProvider? _testWaveProvider;
        /// <summary>
        /// Ends the microphone test after 5 seconds.
        /// </summary>
        private DispatcherTimer? _audioLevelTimer;
        /// <summary>
        /// Ends the output tone test after 2.5 seconds.
        /// </summary>
        private DispatcherTimer? _testToneTimer;
        /// <summary>
        /// Visible only while the window is hidden to the tray.
        /// </summary>
        private NotifyIcon? _notifyIcon;
        private readonly CallHistoryStore _callHistoryStore = new();
        /// <summary>
        /// Built in the constructor because it needs the store instance created by the field
        /// initializer above.
        /// </summary>
        private readonly CallHistoryTracker _callHistoryTracker;
        /// <summary>
        /// Set only by ExitApplication; OnClosing reads it to decide between hiding and really
        /// closing.
        /// </summary>
        private bool _isExiting;
        /// <summary>
        /// True only when saved credentials were found with all four fields non-blank; read once in
        /// MainWindow_Loaded.
        /// </summary>
        private bool _shouldAutoConnect;
        /// <summary>
        /// Passed to HandleCallEnded when the call-state event reports no call, then cleared, so
        /// each call is judged on its own.
        /// </summary>
        private bool _wasInEstablishedCall;

        public MainWindow()
        {
            _callHistoryTracker = new CallHistoryTracker(_callHistoryStore);
            InitializeComponent();
            // Controls such as the history list exist only after InitializeComponent, so these
            // calls must come after it.
            InitializeTrayIcon();
            InitializeCallHistory();
            UpdateConnectionStatus(false, "Desconectado");
            // LoadConfiguration must run before LoadAudioDevices, which reads _audioConfig to pick
            // the saved devices; it also sets _shouldAutoConnect for the Loaded handler.
            LoadConfiguration();
            LoadAudioDevices();
            // Auto-connect is deferred to Loaded so the window is shown before the connection
            // attempt.
            Loaded += MainWindow_Loaded;
        }

        private void InitializeCallHistory()
        {
            // Dispatcher.Invoke runs the refresh on the window's thread whichever thread raises
            // Changed, because the list box may only be touched from there.
            _callHistoryStore.Changed += () => Dispatcher.Invoke(RefreshCallHistoryList);
            RefreshCallHistoryList();
        }

        private void RefreshCallHistoryList()
        {
            // Clearing ItemsSource first makes the list re-read Entries even when the same
            // collection object is assigned again.
            CallHistoryListBox.ItemsSource = null;
            CallHistoryListBox.ItemsSource = _callHistoryStore.Entries;
            // The empty-list message shows only when there are zero entries.
            CallHistoryEmptyText.Visibility = _callHistoryStore.Entries.Count == 0
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        private void CallHistoryListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Clearing the selection below raises this event again with no selected item; this
            // check returns early in that case.
            if (CallHistoryListBox.SelectedItem is not CallHistoryEntry entry)
            {
                return;
            }

            PhoneNumberTextBox.Text = entry.PhoneNumber;
            // Index 0 is the dialer tab, which holds the number box.
            MainTabControl.SelectedIndex = 0;
            PhoneNumberTextBox.Focus();

            // Liberar selección para permitir llamar el mismo número nuevamente.
            CallHistoryListBox.SelectedItem = null;
        }

        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Loaded can fire more than once in WPF; unsubscribing makes the auto-connect a
            // one-time attempt.
            Loaded -= MainWindow_Loaded;

            if (!_shouldAutoConnect)
            {
                return;
            }

            // Shown before ConnectSip, whose own events replace this text once registration state
            // changes.
            UpdateConnectionStatus(false, "Conectando...");

            try
            {
                // The field check in ConnectSip already passed when the credentials were loaded,
                // so failures caught here come from creating or starting the SIP manager; they go
                // to the console and the log box, not to a dialog.
                ConnectSip();
            }
            catch (Exception ex)
            {
                System.Console.WriteLine($"[MainWindow] Error al conectar automáticamente: {ex.Message}");
                UpdateConnectionStatus(false, "Desconectado");
                AddLog($"Error al conectar automáticamente: {ex.Message}");
            }
        }

        private void InitializeTrayIcon()
        {
            // If the embedded icon cannot be read, this stays null and the icon associated with
            // the process file is used instead.
            System.Drawing.Icon? cymetorIcon = null;
            try
            {
                var uri = new Uri("pack://application:,,,/Assets/icon-cymetor.ico");
                var streamInfo = System.Windows.Application.GetResourceStream(uri);
                if (streamInfo?.Stream != null)
                {
                    // If the embedded icon cannot be loaded, cymetorIcon stays null and the
                    // process's own associated icon is used below.
                    cymetorIcon = new System.Drawing.Icon(streamInfo.Stream);
                }
            }
            catch (Exception ex)
            {
                System.Console.WriteLine($"[MainWindow] Error al cargar icono de bandeja: {ex.Message}");
            }

            // Starts hidden; HideToTray shows it and ShowFromTray hides it again.
            _notifyIcon = new NotifyIcon
            {
                Icon = cymetorIcon ?? System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath ?? AppContext.BaseDirectory),
                Text = "CYMETOR Softphone",
                Visible = false
            };

            var trayMenu = new System.Windows.Forms.ContextMenuStrip();
            var showItem = new System.Windows.Forms.ToolStripMenuItem("Mostrar");
            showItem.Click += (_, _) => ShowFromTray();

            var exitItem = new System.Windows.Forms.ToolStripMenuItem("Salir");
            exitItem.Click += (_, _) => ExitApplication();

            trayMenu.Items.Add(showItem);
            trayMenu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
            trayMenu.Items.Add(exitItem);
            _notifyIcon.ContextMenuStrip = trayMenu;
            // A left click restores the window; the right-click menu comes from ContextMenuStrip.
            _notifyIcon.MouseClick += (_, e) =>
            {
                if (e.Button == System.Windows.Forms.MouseButtons.Left)
                {
                    ShowFromTray();
                }
            };
        }

        /// <summary>
        /// Also called by ShowIncomingCall, so an incoming call brings a hidden window back.
        /// </summary>
        private void ShowFromTray()
        {
            Show();
            WindowState = WindowState.Normal;
            Activate();

            var hasPendingIncomingCall = _sipManager?.HasPendingIncomingCall == true;
            // With a ringing call the dialer tab is selected so the answer and reject buttons can
            // be seen.
            if (hasPendingIncomingCall || IncomingCallPanel.Visibility == Visibility.Visible)
            {
                MainTabControl.SelectedIndex = 0;
            }

            if (_notifyIcon != null)
            {
                _notifyIcon.Visible = false;
            }
        }


        private void HideToTray()
        {
            // The window is only hidden; SIP registration and calls keep running.
            Hide();
            if (_notifyIcon != null)
            {
                _notifyIcon.Visible = true;
            }
        }


        private void ExitApplication()
        {
            // The flag must be set before Shutdown, because Shutdown closes the window and
            // OnClosing would otherwise cancel it and hide to the tray.
            _isExiting = true;
            System.Windows.Application.Current.Shutdown();
        }

        private void UpdateConnectionStatus(bool connected, string message)
        {
            StatusText.Text = message;
            // Connected uses a brush from the window resources, any other state a fixed color
            // brush; the text is always white.
            StatusIndicator.Fill = connected
                ? (Brush)FindResource("CymetorGreenBrush")
                : new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#EF5350"));
            StatusText.Foreground = System.Windows.Media.Brushes.White;
        }

        private void LoadConfiguration()
        {
            // Cargar configuración de códecs
            _codecConfig = CodecConfig.Load();
            if (_codecConfig != null)
            {
                // Sorted by ascending Priority. ToList makes a List, which SaveConfigButton_Click
                // later expects when it reads ItemsSource back.
                CodecsListBox.ItemsSource = _codecConfig.Codecs.OrderBy(c => c.Priority).ToList();
                ForceCodecCheckBox.IsChecked = _codecConfig.ForceCodecForInputs;
            }

            // Cargar credenciales guardadas (persistencia automática)
            var credentials = SipCredentials.Load();
            if (credentials != null)
            {
                SipUserTextBox.Text = credentials.Username;
                SipPasswordBox.Password = credentials.Password;
                SipProxyTextBox.Text = credentials.Proxy;
                SipDomainTextBox.Text = credentials.Domain;
                // Existing saved credentials tick the box, so a later connect keeps them saved
                // instead of deleting them.
                SaveCredentialsCheckBox.IsChecked = true;
                // Example: a saved record with a blank password loads into the fields but does not
                // trigger auto-connect.
                _shouldAutoConnect = HasValidSipCredentials(
                    credentials.Username,
                    credentials.Password,
                    credentials.Proxy,
                    credentials.Domain);
                System.Console.WriteLine($"[MainWindow] Credenciales cargadas automáticamente");
            }

            // Cargar configuración de audio
            _audioConfig = AudioConfig.Load();
        }

        private void LoadAudioDevices()
        {
            // Errors are only written to the console, so a failure here can leave the combos
            // unfilled.
            try
            {
                // Cargar micrófonos usando WaveIn API (con la opción por defecto al inicio)
                var microphones = new List<AudioDeviceInfo>
                {
                    new AudioDeviceInfo { Name = "Dispositivo por defecto", DeviceNumber = -1 }
                };

                // Agregar micrófonos específicos
                for (int i = 0; i < WaveIn.DeviceCount; i++)
                {
                    // Device numbers run 0 to DeviceCount-1; the list index of a device is its
                    // number plus one because of the default entry at index 0.
                    var capabilities = WaveIn.GetCapabilities(i);
                    microphones.Add(new AudioDeviceInfo
                    {
                        Name = $"{i}: {capabilities.ProductName}",
                        DeviceNumber = i
                    });
                }

                MicrophoneComboBox.ItemsSource = microphones;

                // Seleccionar dispositivo guardado
                if (_audioConfig?.MicrophoneDeviceNumber != null)
                {
                    // Example: saved device 2 while only devices 0 and 1 exist gives null here, so
                    // the default entry is selected.
                    var savedMic = microphones.FirstOrDefault(d => d.DeviceNumber == _audioConfig.MicrophoneDeviceNumber.Value);
                    if (savedMic != null)
                    {
                        MicrophoneComboBox.SelectedItem = savedMic;
                    }
                    else
                    {
                        MicrophoneComboBox.SelectedIndex = 0; // Default
                    }
                }
                else
                {
                    MicrophoneComboBox.SelectedIndex = 0; // Default
                }

                // Cargar altavoces usando WaveOut API (con la opción por defecto al inicio)
                var speakers = new List<AudioDeviceInfo>
                {
                    new AudioDeviceInfo { Name = "Dispositivo por defecto", DeviceNumber = -1 }
                };

                // Agregar altavoces específicos
                for (int i = 0; i < WaveOut.DeviceCount; i++)
                {
                    // Same scheme as the microphones: -1 means the system default, and real
                    // devices keep their WaveOut number.
                    var capabilities = WaveOut.GetCapabilities(i);
                    speakers.Add(new AudioDeviceInfo
                    {
                        Name = $"{i}: {capabilities.ProductName}",
                        DeviceNumber = i
                    });
                }

                SpeakerComboBox.ItemsSource = speakers;

                // Seleccionar dispositivo guardado
                if (_audioConfig?.SpeakerDeviceNumber != null)
                {
                    var savedSpeaker = speakers.FirstOrDefault(d => d.DeviceNumber == _audioConfig.SpeakerDeviceNumber.Value);
                    if (savedSpeaker != null)
                    {
                        SpeakerComboBox.SelectedItem = savedSpeaker;
                    }
                    else
                    {
                        SpeakerComboBox.SelectedIndex = 0; // Default
                    }
                }
                else
                {
                    SpeakerComboBox.SelectedIndex = 0; // Default
                }

                System.Console.WriteLine($"[MainWindow] Dispositivos de audio cargados: {microphones.Count} micrófonos, {speakers.Count} altavoces");
                // Makes sure the summary text matches the selections made above.
                UpdateAudioSelectionInfo();
            }
            catch (Exception ex)
            {
                System.Console.WriteLine($"[MainWindow] Error al cargar dispositivos de audio: {ex.Message}");
            }
        }

        /// <summary>
        /// Whitespace-only text counts as empty; all four fields are required.
        /// </summary>
        private static bool HasValidSipCredentials(string user, string password, string proxy, string domain)
        {
            return !string.IsNullOrWhiteSpace(user)
                && !string.IsNullOrWhiteSpace(password)
                && !string.IsNullOrWhiteSpace(proxy)
                && !string.IsNullOrWhiteSpace(domain);
        }

        private void ConnectButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // A manager that exists but is not registered, for example after a failed
                // registration, is replaced by a new connect rather than disconnected.
                if (_sipManager == null || !_sipManager.IsRegistered)
                {
                    ConnectSip();
                }
                else
                {
                    DisconnectSip();
                }
            }
            catch (Exception ex)
            {
                // This includes the message thrown by ConnectSip when a field is blank.
                System.Windows.MessageBox.Show($"Error al conectar: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void ConnectSip()
        {
            var user = SipUserTextBox.Text;
            var password = SipPasswordBox.Password;
            var proxy = SipProxyTextBox.Text;
            var domain = SipDomainTextBox.Text;

            // Throws instead of returning so both callers can show or log the message.
            if (!HasValidSipCredentials(user, password, proxy, domain))
            {
                throw new InvalidOperationException(
                    "Complete usuario, contraseña, proxy y domain antes de conectar.");
            }

            // Obtener códecs habilitados
            var enabledCodecs = _codecConfig?.GetEnabledCodecs() ?? new List<string> { "PCMA", "PCMU" };

            // Obtener dispositivos de audio seleccionados
            var selectedMic = MicrophoneComboBox.SelectedItem as AudioDeviceInfo;
            var selectedSpeaker = SpeakerComboBox.SelectedItem as AudioDeviceInfo;
            // The -1 default entry becomes null. Example: "Dispositivo por defecto" gives -1, so
            // null; "1: ..." gives 1; no selection also gives null.
            int? micDeviceNumber = selectedMic?.DeviceNumber == -1 ? null : selectedMic?.DeviceNumber;
            int? speakerDeviceNumber = selectedSpeaker?.DeviceNumber == -1 ? null : selectedSpeaker?.DeviceNumber;

            // Crear SipManager; el anterior (registro fallido o caído) se cierra para que no siga
            // conectado ni enviando eventos
            _sipManager?.Dispose();
            // All handlers are attached before Connect so events raised during registration are
            // not missed.
            _sipManager = new SipManager(user, password, proxy, domain, enabledCodecs, micDeviceNumber, speakerDeviceNumber);

            _sipManager.OnRegistrationStateChanged += (registered) =>
            {
                // Each handler body runs through Dispatcher.Invoke because it touches controls,
                // which may only be used on the window's thread.
                Dispatcher.Invoke(() =>
                {
                    UpdateConnectionStatus(registered, registered ? "Conectado" : "Desconectado");
                    ConnectButton.Content = registered ? "Desconectar" : "Conectar";
                    UpdateCallControls();
                });
            };

            _sipManager.OnCallStateChanged += (inCall) =>
            {
                Dispatcher.Invoke(() =>
                {
                    // True means the call is up, so any ringing stops and the incoming panel goes
                    // away.
                    if (inCall)
                    {
                        _ringtonePlayer.Stop();
                        HideIncomingCall();
                    }
                    else
                    {
                        // The flag tells the tracker whether the call was actually established
                        // before it ended.
                        _callHistoryTracker.HandleCallEnded(_wasInEstablishedCall);
                        _wasInEstablishedCall = false;

                        // Clears call-specific status text, but only while still registered.
                        if (_sipManager?.IsRegistered == true)
                        {
                            UpdateConnectionStatus(true, "Conectado");
                        }
                    }

                    UpdateCallControls();
                });
            };

            _sipManager.OnStatusMessage += (message) =>
            {
                Dispatcher.Invoke(() =>
                {
                    // Call progress is detected from the message text: "Timbrando" anywhere marks
                    // outbound ringing, "Llamada establecida" anywhere marks the outbound call
                    // connected, and exactly "En llamada" only marks it established.
                    if (message.Contains("Timbrando", StringComparison.OrdinalIgnoreCase))
                    {
                        _callHistoryTracker.MarkOutboundRinging();
                    }
                    else if (message.Contains("Llamada establecida", StringComparison.OrdinalIgnoreCase))
                    {
                        _callHistoryTracker.MarkOutboundConnected();
                        _wasInEstablishedCall = true;
                    }
                    else if (message.Equals("En llamada", StringComparison.OrdinalIgnoreCase))
                    {
                        _wasInEstablishedCall = true;
                    }

                    // Every message is also passed to the tracker, after the specific marks above.
                    _callHistoryTracker.HandleStatusMessage(message);

                    // The indicator color follows registration state while the text shows the
                    // latest message.
                    if (_sipManager?.IsRegistered == true)
                    {
                        UpdateConnectionStatus(true, message);
                    }
                    else
                    {
                        UpdateConnectionStatus(false, message);
                    }
                    AddLog(message);
                });
            };

            _sipManager.OnCallLog += (logMessage) =>
            {
                Dispatcher.Invoke(() =>
                {
                    // SipManager sends the outbound failure texts (486, 603, 404, 480) as log lines.
                    _callHistoryTracker.HandleStatusMessage(logMessage);
                    AddLog(logMessage);
                });
            };

            _sipManager.OnIncomingCall += (callInfo) =>
            {
                Dispatcher.Invoke(() =>
                {
                    // The inbound record starts before the ring and panel, so answer, reject or
                    // cancel can later close it.
                    _callHistoryTracker.BeginInbound(callInfo.CallerId, callInfo.DisplayName);
                    _ringtonePlayer.PlayIncoming();
                    ShowIncomingCall(callInfo);
                    UpdateCallControls();
                });
            };

            _sipManager.OnIncomingCallCancelled += () =>
            {
                Dispatcher.Invoke(() =>
                {
                    // A cancel before answering is recorded as missed.
                    _callHistoryTracker.MissInbound();
                    _ringtonePlayer.Stop();
                    HideIncomingCall();
                    UpdateCallControls();
                });
            };

            _sipManager.OnOutgoingDialStarted += () =>
            {
                Dispatcher.Invoke(() =>
                {
                    _ringtonePlayer.PlayOutgoing();
                    UpdateCallControls();
                });
            };

            _sipManager.OnOutgoingDialEnded += () =>
            {
                Dispatcher.Invoke(() =>
                {
                    // Once dialing ends, the ringback stops and the status goes back to the plain
                    // connected text.
                    _ringtonePlayer.Stop();
                    if (_sipManager?.IsRegistered == true)
                    {
                        UpdateConnectionStatus(true, "Conectado");
                    }
                    UpdateCallControls();
                });
            };

            // Credentials are saved or deleted only after Connect returns; if it throws, that step
            // is skipped.
            _sipManager.Connect();

            // Guardar credenciales si está habilitado
            SaveCredentialsIfEnabled(user, password, proxy, domain);
        }

        private void DisconnectSip()
        {
            _ringtonePlayer.Stop();
            // The manager object is kept, so UpdateCallControls still sees it, now unregistered,
            // and disables calling.
            _sipManager?.Disconnect();
            UpdateConnectionStatus(false, "Desconectado");
            ConnectButton.Content = "Conectar";
            UpdateCallControls();
        }

        private void UpdateCallControls()
        {
            // With no manager, calling is disabled and the in-call buttons are hidden.
            if (_sipManager == null)
            {
                CallButton.IsEnabled = false;
                HangupButton.Visibility = Visibility.Collapsed;
                MuteButton.Visibility = Visibility.Collapsed;
                return;
            }

            var hasCallSession = _sipManager.IsCallSessionActive;
            var isInCall = _sipManager.IsInCall;

            // Hangup shows for any call session, including ringing or dialing, while mute shows
            // only during an active call.
            HangupButton.Visibility = hasCallSession ? Visibility.Visible : Visibility.Collapsed;
            MuteButton.Visibility = isInCall ? Visibility.Visible : Visibility.Collapsed;
            // Calling is allowed only when registered and no session exists.
            CallButton.IsEnabled = _sipManager.IsRegistered && !hasCallSession;
        }

        private void SaveCredentialsIfEnabled(string user, string password, string proxy, string domain)
        {
            // Unchecked means any saved credentials are deleted, so clearing the box and
            // connecting removes them.
            if (SaveCredentialsCheckBox.IsChecked == true)
            {
                try
                {
                    var credentials = new SipCredentials
                    {
                        Username = user,
                        Password = password,
                        Proxy = proxy,
                        Domain = domain
                    };
                    SipCredentials.Save(credentials);
                    System.Console.WriteLine($"[MainWindow] Credenciales guardadas");
                }
                catch (Exception ex)
                {
                    // A save failure is only logged and does not stop the connection.
                    System.Console.WriteLine($"[MainWindow] Error al guardar credenciales: {ex.Message}");
                }
            }
            else
            {
                // Eliminar credenciales guardadas
                SipCredentials.Delete();
            }
        }

        private void CallButton_Click(object sender, RoutedEventArgs e)
        {
            // Repeats the same conditions as the button's enabled state.
            if (_sipManager != null && _sipManager.IsRegistered && !_sipManager.IsCallSessionActive)
            {
                var destination = PhoneNumberTextBox.Text.Trim();
                if (!string.IsNullOrWhiteSpace(destination))
                {
                    // Only a non-blank number gets a history record; the request is still passed
                    // to MakeCall in every case.
                    _callHistoryTracker.BeginOutbound(destination);
                }

                _sipManager.MakeCall(destination);
            }
        }

        private void HangupButton_Click(object sender, RoutedEventArgs e)
        {
            _sipManager?.Hangup();
            // Also hides the incoming panel in case hangup is pressed while a call is ringing.
            HideIncomingCall();
        }

        private void AnswerButton_Click(object sender, RoutedEventArgs e)
        {
            _ringtonePlayer.Stop();
            _callHistoryTracker.MarkInboundAnswered();
            // Set before answering so that the later end-of-call event records this call as
            // established.
            _wasInEstablishedCall = true;
            _sipManager?.AnswerIncomingCall();
            HideIncomingCall();
        }

        private void RejectButton_Click(object sender, RoutedEventArgs e)
        {
            _ringtonePlayer.Stop();
            // The rejection is recorded before the SIP reply is sent.
            _callHistoryTracker.RejectInbound();
            _sipManager?.RejectIncomingCall();
            HideIncomingCall();
        }

        private void ShowIncomingCall(IncomingCallInfo callInfo)
        {
            IncomingCallerText.Text = callInfo.DisplayText;
            IncomingCallPanel.Visibility = Visibility.Visible;
            MainTabControl.SelectedIndex = 0;
            // Restores the window from the tray if it was hidden.
            ShowFromTray();
            AddLog($"Timbrando: {callInfo.DisplayText}");
        }

        private void HideIncomingCall()
        {
            IncomingCallPanel.Visibility = Visibility.Collapsed;
            IncomingCallerText.Text = string.Empty;
        }

        private void MuteButton_Click(object sender, RoutedEventArgs e)
        {
            if (_sipManager != null)
            {
                // ToggleMute returns the new state; the label then names the opposite action.
                bool isMuted = _sipManager.ToggleMute();
                MuteButton.Content = isMuted ? "Activar Sonido" : "Silenciar";
            }
        }

        private void NumberButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is System.Windows.Controls.Button button)
            {
                // Each keypad button appends its caption to the number.
                PhoneNumberTextBox.Text += button.Content.ToString();
            }
        }

        // ===== MÉTODOS DE CONFIGURACIÓN DE AUDIO =====

        private void MoveCodecUp_Click(object sender, RoutedEventArgs e)
        {
            if (_codecConfig == null) return;

            // Priorities are swapped with the neighbor in sorted order. Example: A=1, B=2, C=3
            // with C selected (index 2) gives C=2, B=3, shown as A, C, B.
            var selected = CodecsListBox.SelectedItem as CodecInfo;
            if (selected != null)
            {
                // The list holds the same CodecInfo objects as the config, so the swap changes the
                // config in memory; it is written to disk only by SaveConfigButton_Click.
                var codecs = _codecConfig.Codecs.OrderBy(c => c.Priority).ToList();
                var index = codecs.IndexOf(selected);

                // The top item (index 0) cannot move up.
                if (index > 0)
                {
                    // Intercambiar prioridades
                    var tempPriority = codecs[index].Priority;
                    codecs[index].Priority = codecs[index - 1].Priority;
                    codecs[index - 1].Priority = tempPriority;

                    // Actualizar lista
                    CodecsListBox.ItemsSource = null;
                    // Rebinding through null forces the list to show the new order, and the same
                    // object is selected again so repeated clicks keep moving it.
                    CodecsListBox.ItemsSource = codecs.OrderBy(c => c.Priority).ToList();
                    CodecsListBox.SelectedItem = selected;
                }
            }
        }

        private void MoveCodecDown_Click(object sender, RoutedEventArgs e)
        {
            if (_codecConfig == null) return;

            var selected = CodecsListBox.SelectedItem as CodecInfo;
            if (selected != null)
            {
                var codecs = _codecConfig.Codecs.OrderBy(c => c.Priority).ToList();
                var index = codecs.IndexOf(selected);

                // The bottom item cannot move down.
                if (index < codecs.Count - 1)
                {
                    // Intercambiar prioridades
                    var tempPriority = codecs[index].Priority;
                    codecs[index].Priority = codecs[index + 1].Priority;
                    codecs[index + 1].Priority = tempPriority;

                    // Actualizar lista
                    CodecsListBox.ItemsSource = null;
                    CodecsListBox.ItemsSource = codecs.OrderBy(c => c.Priority).ToList();
                    CodecsListBox.SelectedItem = selected;
                }
            }
        }

        private void CodecCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            if (sender is System.Windows.Controls.CheckBox checkbox && checkbox.DataContext is CodecInfo codec)
            {
                // Changes the bound CodecInfo in place; it reaches disk only when the
                // configuration is saved.
                codec.Enabled = checkbox.IsChecked == true;
                System.Console.WriteLine($"[MainWindow] Códec {codec.Description} {(codec.Enabled ? "habilitado" : "deshabilitado")}");
            }
        }

        private void SaveCredentialsButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Unlike SaveCredentialsIfEnabled, this saves whatever is in the fields, ignoring
                // the checkbox and blank fields.
                var credentials = new SipCredentials
                {
                    Username = SipUserTextBox.Text,
                    Password = SipPasswordBox.Password,
                    Proxy = SipProxyTextBox.Text,
                    Domain = SipDomainTextBox.Text
                };

                SipCredentials.Save(credentials);

                System.Windows.MessageBox.Show("Credenciales guardadas exitosamente", "Éxito", MessageBoxButton.OK, MessageBoxImage.Information);
                AddLog("Credenciales guardadas exitosamente");
                System.Console.WriteLine($"[MainWindow] Credenciales guardadas manualmente");
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show($"Error al guardar credenciales: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                AddLog($"Error al guardar credenciales: {ex.Message}");
                System.Console.WriteLine($"[MainWindow] Error al guardar credenciales: {ex.Message}");
            }
        }

        private void AddLog(string message)
        {
            try
            {
                // Uses local time, hours in 24-hour format.
                var timeStamp = DateTime.Now.ToString("HH:mm:ss");
                var logEntry = $"[{timeStamp}] {message}\n";
                // Each entry ends with a newline and the box scrolls so the latest line stays
                // visible.
                CallLogsTextBox.AppendText(logEntry);
                CallLogsTextBox.ScrollToEnd();
            }
            catch (Exception ex)
            {
                System.Console.WriteLine($"[MainWindow] Error al agregar log: {ex.Message}");
            }
        }

        private void SaveConfigButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Guardar configuración de códecs
                if (_codecConfig == null)
                {
                    _codecConfig = new CodecConfig();
                }

                // ItemsSource is a List only when codecs were loaded at startup; otherwise the
                // config keeps the codecs it already has.
                if (CodecsListBox.ItemsSource is List<CodecInfo> codecs)
                {
                    _codecConfig.Codecs = codecs;
                }
                _codecConfig.ForceCodecForInputs = ForceCodecCheckBox.IsChecked == true;
                _codecConfig.Save();

                // Guardar configuración de audio
                if (_audioConfig == null)
                {
                    _audioConfig = new AudioConfig();
                }

                var selectedMic = MicrophoneComboBox.SelectedItem as AudioDeviceInfo;
                var selectedSpeaker = SpeakerComboBox.SelectedItem as AudioDeviceInfo;

                // The default entry (-1) is saved as null, the same mapping ConnectSip uses.
                _audioConfig.MicrophoneDeviceNumber = selectedMic?.DeviceNumber == -1 ? null : selectedMic?.DeviceNumber;
                _audioConfig.SpeakerDeviceNumber = selectedSpeaker?.DeviceNumber == -1 ? null : selectedSpeaker?.DeviceNumber;
                _audioConfig.Save();

                System.Windows.MessageBox.Show("Configuración guardada correctamente.", "Éxito", MessageBoxButton.OK, MessageBoxImage.Information);
                AddLog("Configuración guardada exitosamente");
                System.Console.WriteLine($"[MainWindow] Configuración guardada");
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show($"Error al guardar configuración: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                AddLog($"Error al guardar configuración: {ex.Message}");
                System.Console.WriteLine($"[MainWindow] Error al guardar configuración: {ex.Message}");
            }
        }

        private void MicrophoneComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateAudioSelectionInfo();
        }

        private void SpeakerComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateAudioSelectionInfo();
        }

        private void UpdateAudioSelectionInfo()
        {
            try
            {
                var micDevice = MicrophoneComboBox.SelectedItem as AudioDeviceInfo;
                var speakerDevice = SpeakerComboBox.SelectedItem as AudioDeviceInfo;

                // Both combos need a selection before the summary is shown.
                if (micDevice != null && speakerDevice != null)
                {
                    // Devices are passed to SipManager only when it is constructed, so the summary
                    // says they apply on the next connect.
                    AudioSelectionInfo.Text = $"Dispositivos seleccionados:\nMicrófono: {micDevice.Name}\nSalida: {speakerDevice.Name}\n\nLos dispositivos se aplicarán en la próxima llamada o al reconectar.";
                    AudioSelectionInfo.Foreground = (Brush)FindResource("CymetorTextPrimaryBrush");
                }
                else
                {
                    AudioSelectionInfo.Text = "Selecciona los dispositivos de audio que deseas usar";
                    AudioSelectionInfo.Foreground = (Brush)FindResource("CymetorTextSecondaryBrush");
                }
            }
            catch (Exception ex)
            {
                System.Console.WriteLine($"[MainWindow] Error al actualizar información de audio: {ex.Message}");
            }
        }

        private void TestOutputButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var speakerDevice = SpeakerComboBox.SelectedItem as AudioDeviceInfo;
                if (speakerDevice == null)
                {
                    System.Windows.MessageBox.Show("Por favor selecciona un dispositivo de salida de audio.", "Dispositivo no seleccionado", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Detener prueba anterior si existe
                StopTestAudio();

                // Generar tono de prueba (440 Hz, onda senoidal)
                const int sampleRate = 8000;
                const int frequency = 440;
                const int durationSeconds = 2;
                const double amplitude = 0.3;
                
                // 8000 samples per second for 2 seconds gives 16000 samples; at 16 bits each the
                // buffer is 32000 bytes.
                var samples = sampleRate * durationSeconds;
                var waveFormat = new WaveFormat(sampleRate, 16, 1);
                var bytes = new byte[samples * 2];
                
                for (int i = 0; i < samples; i++)
                {
                    var t = (double)i / sampleRate;
                    // Peak value is 0.3 x 32767, cast to 9830, so the tone stays well below full
                    // scale.
                    var sampleValue = (short)(amplitude * Math.Sin(2 * Math.PI * frequency * t) * 32767);
                    var sampleBytes = BitConverter.GetBytes(sampleValue);
                    bytes[i * 2] = sampleBytes[0];
                    bytes[i * 2 + 1] = sampleBytes[1];
                }

                // Reproducir tono de prueba
                _testWaveProvider = new BufferedWaveProvider(waveFormat);
                _testWaveProvider.AddSamples(bytes, 0, bytes.Length);
                
                _testWaveOut = new WaveOutEvent { DesiredLatency = 100 };
                // -1 leaves WaveOutEvent's default device in place.
                if (speakerDevice.DeviceNumber != -1)
                {
                    _testWaveOut.DeviceNumber = speakerDevice.DeviceNumber;
                }
                _testWaveOut.Init(_testWaveProvider);
                _testWaveOut.Play();

                // Detener después de 2.5 segundos
                _testToneTimer = new DispatcherTimer
                {
                    Interval = TimeSpan.FromSeconds(2.5)
                };
                _testToneTimer.Tick += (s, args) =>
                {
                    // The timer is stopped before the modal message box, since the box keeps the
                    // dispatcher running and could allow another tick.
                    _testToneTimer.Stop();
                    StopTestAudio();
                    System.Windows.MessageBox.Show($"Tono de prueba reproducido en:\n{speakerDevice.Name}\n\nSi escuchaste el tono, el dispositivo de salida funciona correctamente.", "Prueba de Salida", MessageBoxButton.OK, MessageBoxImage.Information);
                };
                _testToneTimer.Start();
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show($"Error al probar salida de audio: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                // Releases any device opened before the failure.
                StopTestAudio();
            }
        }

        private void TestInputButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var micDevice = MicrophoneComboBox.SelectedItem as AudioDeviceInfo;
                if (micDevice == null)
                {
                    System.Windows.MessageBox.Show("Por favor selecciona un dispositivo de micrófono.", "Dispositivo no seleccionado", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Detener prueba anterior si existe
                StopTestInput();

                // Capturar audio del micrófono seleccionado
                _testWaveIn = new WaveInEvent
                {
                    WaveFormat = new WaveFormat(8000, 16, 1)
                };
                if (micDevice.DeviceNumber != -1)
                {
                    _testWaveIn.DeviceNumber = micDevice.DeviceNumber;
                }

                // Monitorear nivel de audio en tiempo real
                _testWaveIn.DataAvailable += (s, args) =>
                {
                    var maxSample = 0.0f;
                    var bytesRecorded = args.BytesRecorded;
                    // Steps two bytes per 16-bit sample and keeps the largest absolute value on a
                    // 0 to 1 scale. Example: a peak of 16384 gives 0.5, shown as 50% in the middle
                    // color band.
                    for (int i = 0; i < bytesRecorded; i += 2)
                    {
                        var sample = BitConverter.ToInt16(args.Buffer, i) / 32768.0f;
                        if (Math.Abs(sample) > maxSample)
                            maxSample = Math.Abs(sample);
                    }

                    var level = maxSample * 100;
                    Dispatcher.Invoke(() =>
                    {
                        MicrophoneLevelBar.Value = level;
                        MicrophoneLevelText.Text = $"{level:F0}%";
                        // Above 70% uses one resource brush, above 40% a fixed color, and anything
                        // else the teal resource brush that StopTestInput also restores.
                        if (level > 70)
                            MicrophoneLevelBar.Foreground = (Brush)FindResource("CymetorPinkBrush");
                        else if (level > 40)
                            MicrophoneLevelBar.Foreground = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FFA726"));
                        else
                            MicrophoneLevelBar.Foreground = (Brush)FindResource("CymetorTealBrush");
                    });
                };

                _testWaveIn.StartRecording();

                // Detener después de 5 segundos
                _audioLevelTimer = new DispatcherTimer
                {
                    Interval = TimeSpan.FromSeconds(5)
                };
                _audioLevelTimer.Tick += (s, args) =>
                {
                    // Stopped before the modal box for the same reason as in the tone test.
                    _audioLevelTimer.Stop();
                    StopTestInput();
                    System.Windows.MessageBox.Show($"Prueba de entrada completada.\n\nDispositivo: {micDevice.Name}\n\nSi el medidor de nivel se movió mientras hablabas, el micrófono funciona correctamente.", "Prueba de Entrada", MessageBoxButton.OK, MessageBoxImage.Information);
                };
                _audioLevelTimer.Start();

                // Shown after recording and the timer have started; the meter keeps updating while
                // this box is open.
                System.Windows.MessageBox.Show($"Prueba de entrada iniciada.\n\nHabla en el micrófono durante 5 segundos y observa el medidor de nivel.\n\nDispositivo: {micDevice.Name}", "Prueba de Entrada", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show($"Error al probar entrada de audio: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                StopTestInput();
            }
        }

        private void StopTestAudio()
        {
            try
            {
                // The timer is stopped first so no tick runs against the disposed player.
                _testToneTimer?.Stop();
                _testToneTimer = null;
                _testWaveOut?.Stop();
                _testWaveOut?.Dispose();
                _testWaveOut = null;
                _testWaveProvider?.ClearBuffer();
                _testWaveProvider = null;
            }
            catch { }
        }

        private void StopTestInput()
        {
            try
            {
                // Recording stops before the device is disposed and the reference cleared.
                _testWaveIn?.StopRecording();
                _testWaveIn?.Dispose();
                _testWaveIn = null;
                _audioLevelTimer?.Stop();
                _audioLevelTimer = null;
                // Resets the meter; called from the window's thread here, Invoke runs the action
                // at once.
                Dispatcher.Invoke(() =>
                {
                    MicrophoneLevelBar.Value = 0;
                    MicrophoneLevelText.Text = "0%";
                    MicrophoneLevelBar.Foreground = (Brush)FindResource("CymetorTealBrush");
                });
            }
            catch { }
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // Without the exit flag, closing only hides the window, so the softphone stays
            // registered in the tray.
            if (!_isExiting)
            {
                e.Cancel = true;
                HideToTray();
            }

            base.OnClosing(e);
        }

        protected override void OnClosed(EventArgs e)
        {
            // The tray icon is disposed explicitly so it does not linger after the process ends.
            _notifyIcon?.Dispose();
            _notifyIcon = null;

            // Test devices, the ringtone player and the SIP connection are released after the
            // window has closed.
            StopTestAudio();
            StopTestInput();
            _ringtonePlayer.Dispose();
            _sipManager?.Disconnect();
            base.OnClosed(e);
        }
    }
}
