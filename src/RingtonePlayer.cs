/*
 * Plays a ringtone MP3 from a folder under the application's base directory, in a loop, one
 * ringtone at a time. PlayIncoming and PlayOutgoing build a path and pass it to Play, which stops
 * any current ringtone, creates a new MediaPlayer and hooks MediaEnded so OnMediaEnded rewinds and
 * replays it. The loop ends only when Stop or Dispose unhooks the handler and closes the player.
 */
using System;
using System.IO;
using System.Windows.Media;

namespace Softphone
{
    /// <summary>
    /// Reproduce el tono de llamada entrante o saliente usando MediaPlayer (soporta MP3)
    /// </summary>
    public sealed class RingtonePlayer : IDisposable
    {
        private MediaPlayer _player;

        private static string ResolvePath(string fileName)
        {
            // Ruta dentro de la carpeta 'public/ringtones' del directorio de salida
            return Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "public", "ringtones", fileName));
        }

        public void PlayIncoming()
        {
            Play(ResolvePath("cymetor_in_ring.mp3"));
        }

        public void PlayOutgoing()
        {
            Play(ResolvePath("cymetor_out_ring.mp3"));
        }

        private void Play(string path)
        {
            // A missing file only logs, and because Stop comes after this check, any ringtone
            // already playing keeps playing.
            if (!File.Exists(path))
            {
                Console.WriteLine($"[RingtonePlayer] Archivo no encontrado: {path}");
                return;
            }

            Stop(); // Detener cualquier reproducción anterior

            _player = new MediaPlayer();
            _player.MediaEnded += OnMediaEnded;
            _player.Open(new Uri(path, UriKind.Absolute));
            _player.Play();
        }

        private void OnMediaEnded(object sender, EventArgs e)
        {
            if (_player == null)
                return;

            // Repetir el tono (loop infinito)
            _player.Position = TimeSpan.Zero;
            _player.Play();
        }

        public void Stop()
        {
            if (_player != null)
            {
                // Unhooking first means the discarded player can no longer restart itself through
                // OnMediaEnded.
                _player.MediaEnded -= OnMediaEnded;
                _player.Stop();
                _player.Close();
                _player = null;
            }
        }

        public void Dispose()
        {
            Stop();
        }
    }
}
