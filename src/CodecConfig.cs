/*
 * Holds the audio codec list, with a per-codec enabled flag and priority, plus the
 * ForceCodecForInputs flag, stored as indented JSON in the application-data folder. Load returns
 * the saved settings. If the file is missing, cannot be read, or deserializes to null, it returns
 * a new instance with six default codecs, all enabled, at priorities 1 to 6. Save creates the
 * folder and, after logging a failure, rethrows it. GetEnabledCodecs returns the enabled names in
 * list order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace Softphone
{
    /// <summary>
    /// Información de un códec de audio
    /// </summary>
    public class CodecInfo
    {
        public string Name { get; set; } = "";
        public string Description { get; set; } = "";
        public bool Enabled { get; set; } = true;
        public int Priority { get; set; } = 0; // Menor número = mayor prioridad
    }
    
    /// <summary>
    /// Configuración de códecs de audio
    /// </summary>
    public class CodecConfig
    {
        private static readonly string ConfigPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            @"Softphone\codecs.json"
        );
        
        /// <summary>
        /// These defaults apply to new instances and to any saved file that omits Codecs.
        /// </summary>
        public List<CodecInfo> Codecs { get; set; } = new List<CodecInfo>
        {
            new CodecInfo { Name = "PCMA", Description = "G.711 A-law", Enabled = true, Priority = 1 },
            new CodecInfo { Name = "PCMU", Description = "G.711 u-law", Enabled = true, Priority = 2 },
            new CodecInfo { Name = "opus", Description = "Opus 24 kHz", Enabled = true, Priority = 3 },
            new CodecInfo { Name = "G722", Description = "G.722 16 kHz", Enabled = true, Priority = 4 },
            new CodecInfo { Name = "G7221", Description = "G.722.1 16 kHz", Enabled = true, Priority = 5 },
            new CodecInfo { Name = "G7221_32", Description = "G.722.1 32 kHz", Enabled = true, Priority = 6 }
        };
        
        public bool ForceCodecForInputs { get; set; } = false;
        
        public static CodecConfig Load()
        {
            try
            {
                if (File.Exists(ConfigPath))
                {
                    var json = File.ReadAllText(ConfigPath);
                    var config = JsonSerializer.Deserialize<CodecConfig>(json);
                    if (config != null)
                    {
                        Console.WriteLine($"[CodecConfig] Configuración de códecs cargada");
                        return config;
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[CodecConfig] Error al cargar configuración: {ex.Message}");
            }
            
            // Reached when there is no file, when reading throws, or when deserialization yields
            // null.
            return new CodecConfig();
        }
        
        public void Save()
        {
            try
            {
                var directory = Path.GetDirectoryName(ConfigPath);
                if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }
                
                var options = new JsonSerializerOptions { WriteIndented = true };
                var json = JsonSerializer.Serialize(this, options);
                File.WriteAllText(ConfigPath, json);
                Console.WriteLine($"[CodecConfig] Configuración de códecs guardada");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[CodecConfig] Error al guardar configuración: {ex.Message}");
                // Rethrown so CodecSelectionWindow.Save_Click can show the error and keep the
                // dialog open.
                throw;
            }
        }
        
        /// <summary>
        /// Follows list order and ignores Priority, so the result is in priority order only while
        /// the list itself is sorted. Example: with the defaults and PCMU disabled, the result is
        /// PCMA, opus, G722, G7221, G7221_32.
        /// </summary>
        public List<string> GetEnabledCodecs()
        {
            var enabled = new List<string>();
            foreach (var codec in Codecs)
            {
                if (codec.Enabled)
                {
                    enabled.Add(codec.Name);
                }
            }
            return enabled;
        }
    }
}
