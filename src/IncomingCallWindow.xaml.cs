using System;
using System.Media;
using System.Windows;

namespace Softphone
{
    /// <summary>
    /// Ventana que aparece cuando hay una llamada entrante
    /// </summary>
    public partial class IncomingCallWindow : Window
    {
        private SoundPlayer? _ringtonePlayer;
        private System.Threading.Tasks.Task? _ringTask;
        private volatile bool _closed;
        
        public IncomingCallWindow(string callerId) : this(callerId, "")
        {
        }

        public IncomingCallWindow(string callerId, string displayName)
        {
            InitializeComponent();
            CallerIdText.Text = callerId;
            CallerNameText.Text = string.IsNullOrWhiteSpace(displayName)
                ? "Llamada entrante"
                : displayName;
            
            // Centrar en la pantalla
            CenterOnScreen();

            // Sonido de timbre tipo teléfono fijo
            StartRingtone();
        }
        
        private void CenterOnScreen()
        {
            var screenWidth = SystemParameters.PrimaryScreenWidth;
            var screenHeight = SystemParameters.PrimaryScreenHeight;
            
            Left = (screenWidth - Width) / 2;
            Top = (screenHeight - Height) / 2;
        }
        
        private void StartRingtone()
        {
            // Solo en loop - sin sonido inicial
            
            // Loop de timbre cada 3.5 segundos (1500ms timbre + 400ms pausa + 1150ms timbre + 500ms pausa)
            var timer = new System.Windows.Threading.DispatcherTimer();
            // 3550 ms matches one cycle of 1500 + 400 + 1150 + 500 ms; the first ring comes only
            // after the first tick.
            timer.Interval = TimeSpan.FromMilliseconds(3550);
            timer.Tick += (s, e) =>
            {
                // El timbre suena fuera del hilo de la interfaz, para que Aceptar y Rechazar respondan
                if (_ringTask == null || _ringTask.IsCompleted)
                {
                    _ringTask = System.Threading.Tasks.Task.Run(PlayRingtone);
                }
            };
            timer.Start();
            
            // Detener timer cuando se cierra la ventana
            Closing += (s, e) =>
            {
                timer.Stop();
            };
        }
        
        /// <summary>
        /// Runs off the UI thread and plays the cycle with PlaySync three times in a row, about
        /// 10.9 s counting the 100 ms sleeps; it stops once the window is closed.
        /// </summary>
        private void PlayRingtone()
        {
            try
            {
                // Tono tipo teléfono fijo con efecto más audible
                int repeatCount = 3; // Múltiples repeticiones para más volumen
                
                for (int r = 0; r < repeatCount && !_closed; r++)
                {
                    SoundPlayer player; // Crear nuevo player cada vez
                    var memoryStream = new System.IO.MemoryStream();
                    var writer = new System.IO.BinaryWriter(memoryStream);
                
                    // Primer timbre - más largo y audible
                    {
                        int sampleRate = 8000;
                        int frequency = 440; // Hz
                        int duration = 1500; // ms
                        int amplitude = 16000; // Increased amplitude for louder volume
                    
                        // 8000 Hz for 1500 ms gives 12000 samples, 24000 bytes of 16-bit mono.
                        int totalSamples = sampleRate * duration / 1000;
                        // The data chunk holds the whole cycle: this tone, the 400 ms pause, the
                        // 1150 ms second tone and the 500 ms pause, 56800 bytes in all.
                        int dataSize = sampleRate * (duration + 400 + 1150 + 500) / 1000 * 2;
                        // The RIFF size field excludes the first 8 bytes; 36 covers the rest of
                        // the header.
                        int fileSize = 36 + dataSize;
                    
                        // WAV header
                        writer.Write(System.Text.Encoding.ASCII.GetBytes("RIFF"));
                        writer.Write(fileSize);
                        writer.Write(System.Text.Encoding.ASCII.GetBytes("WAVE"));
                        writer.Write(System.Text.Encoding.ASCII.GetBytes("fmt "));
                        writer.Write(16);
                        writer.Write((short)1);
                        writer.Write((short)1);
                        writer.Write(sampleRate);
                        writer.Write(sampleRate * 2);
                        writer.Write((short)2);
                        writer.Write((short)16);
                        writer.Write(System.Text.Encoding.ASCII.GetBytes("data"));
                        writer.Write(dataSize);
                    
                        // Generar tono con fade in/out suave
                        for (int i = 0; i < totalSamples; i++)
                        {
                            // Fade in/out suave
                            double fade;
                            // A 100-sample ramp at 8000 Hz is a 12.5 ms fade in and out, which
                            // avoids clicks at the edges.
                            if (i < 100) fade = (double)i / 100;
                            else if (i > totalSamples - 100) fade = (double)(totalSamples - i) / 100;
                            else fade = 1.0;
                        
                            // Add a second harmonic for more perceived loudness
                            double tone = 
                                Math.Sin(2.0 * Math.PI * frequency * i / sampleRate) * amplitude +
                                Math.Sin(2.0 * Math.PI * (frequency * 1.3) * i / sampleRate) * amplitude * 0.3;
                        
                            // The peak can reach 16000 × 1.3 = 20800, which still fits in a short.
                            short sample = (short)(tone * fade);
                            writer.Write(sample);
                        }
                    }
                    
                    // Pausa corta entre timbres
                    {
                        int sampleRate = 8000;
                        int pauseDuration = 400; // ms
                        int totalSamples = sampleRate * pauseDuration / 1000;
                        
                        for (int i = 0; i < totalSamples; i++)
                        {
                            writer.Write((short)0);
                        }
                    }
                    
                    // Segundo timbre (dos tonos) - ligeramente más largo
                    {
                        int sampleRate = 8000;
                        int frequency1 = 480; // Hz
                        int frequency2 = 620; // Hz
                        int duration = 1150; // ms
                        int amplitude = 14000; // Increased amplitude for louder volume
                    
                        int totalSamples = sampleRate * duration / 1000;
                    
                        // Generar tonos duales con fade
                        for (int i = 0; i < totalSamples; i++)
                        {
                            double fade;
                            if (i < 100) fade = (double)i / 100;
                            else if (i > totalSamples - 100) fade = (double)(totalSamples - i) / 100;
                            else fade = 1.0;
                        
                            // Two tones at 14000 each can add to 28000, still below the short
                            // maximum of 32767.
                            double tone = 
                                Math.Sin(2.0 * Math.PI * frequency1 * i / sampleRate) * amplitude +
                                Math.Sin(2.0 * Math.PI * frequency2 * i / sampleRate) * amplitude;
                        
                            short sample = (short)(tone * fade);
                            writer.Write(sample);
                        }
                    }
                    
                    // Pausa larga entre ciclos de timbres
                    {
                        int sampleRate = 8000;
                        int pauseDuration = 500; // ms
                        int totalSamples = sampleRate * pauseDuration / 1000;
                        
                        for (int i = 0; i < totalSamples; i++)
                        {
                            writer.Write((short)0);
                        }
                    }
                    
                    memoryStream.Position = 0;
                    System.IO.Directory.CreateDirectory(System.IO.Path.GetTempPath());
                    // The file name depends only on r, so the same three paths are reused on every
                    // tick.
                    string tempPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), $"ringtone_{r}.wav");
                    using (var fileStream = System.IO.File.Create(tempPath))
                    {
                        memoryStream.CopyTo(fileStream);
                    }
                    player = new SoundPlayer(tempPath);
                    _ringtonePlayer = player;
                    player.PlaySync();
                    System.IO.File.Delete(tempPath);
                    // Pequeña pausa entre repeticiones
                    System.Threading.Thread.Sleep(100);
                }
                
                // While PlaySync runs, _ringtonePlayer is the player that OnClosed stops.
                _ringtonePlayer = null; // No guardar player
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[IncomingCallWindow] Error al reproducir sonido: {ex.Message}");
            }
        }

        private void DeclineButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
        
        private void AcceptButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            _closed = true;
            _ringtonePlayer?.Stop();
        }
    }
}
