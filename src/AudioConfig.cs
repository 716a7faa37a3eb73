/*
 * Stores the chosen microphone and speaker device numbers as indented JSON in the user's roaming
 * application-data folder. Load reads that file. If the file is missing, cannot be read, or
 * deserializes to null, Load returns a new instance whose two numbers are null. Save creates the
 * folder first and, after logging a failure, rethrows it, so callers must handle save errors.
 */
using System;
using System.IO;
using System.Text.Json;

namespace Softphone
{
    /// <summary>
    /// Configuración de dispositivos de audio
    /// </summary>
    public class AudioConfig
    {
        /// <summary>
        /// Null in a fresh instance and whenever the saved JSON omits the value.
        /// </summary>
        public int? MicrophoneDeviceNumber { get; set; }
        public int? SpeakerDeviceNumber { get; set; }
        
        /// <summary>
        /// Recomputed on every access; Save creates the Softphone folder part if it is missing.
        /// </summary>
        private static string ConfigPath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            @"Softphone\audio_config.json"
        );
        
        public void Save()
        {
            try
            {
                var directory = Path.GetDirectoryName(ConfigPath);
                if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }
                
                var json = JsonSerializer.Serialize(this, new JsonSerializerOptions 
                { 
                    WriteIndented = true 
                });
                File.WriteAllText(ConfigPath, json);
                
                Console.WriteLine($"[AudioConfig] Configuración guardada en: {ConfigPath}");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[AudioConfig] Error al guardar configuración: {ex.Message}");
                // Rethrown after logging so the caller learns the file was not written.
                throw;
            }
        }
        
        public static AudioConfig Load()
        {
            try
            {
                if (File.Exists(ConfigPath))
                {
                    var json = File.ReadAllText(ConfigPath);
                    var config = JsonSerializer.Deserialize<AudioConfig>(json);
                    if (config != null)
                    {
                        Console.WriteLine($"[AudioConfig] Configuración cargada desde: {ConfigPath}");
                        return config;
                    }
                }
            }
            catch (Exception ex)
            {
                // Load errors are only logged; control falls through to the default instance.
                Console.WriteLine($"[AudioConfig] Error al cargar configuración: {ex.Message}");
            }
            
            return new AudioConfig();
        }
    }
}
