/*
 * Stores SIP account settings as indented JSON in a fixed file under the user's application-data
 * folder. Save creates the folder if needed and overwrites the file. Load gives back null when
 * there is no file, when it cannot be read or parsed, or when it holds a JSON null. Delete removes
 * the file if it is present. The three methods share the static CredentialsPath, so they always
 * act on the same file.
 */
using System;
using System.IO;
using System.Text.Json;

namespace Softphone
{
    /// <summary>
    /// Clase para guardar y cargar credenciales SIP
    /// </summary>
    public class SipCredentials
    {
        /// <summary>
        /// Defaults are empty strings, so a key missing from the JSON leaves that property as ""
        /// rather than null; an explicit JSON null still sets null.
        /// </summary>
        public string Username { get; set; } = string.Empty;
        public string Password { get; set; } = string.Empty;
        public string Proxy { get; set; } = string.Empty;
        public string Domain { get; set; } = string.Empty;

        // Ruta donde se guardarán las credenciales
        private static readonly string CredentialsPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Softphone",
            "credentials.json"
        );

        /// <summary>
        /// Guarda las credenciales en un archivo JSON
        /// </summary>
        public static void Save(SipCredentials credentials)
        {
            try
            {
                // Crear directorio si no existe
                string directory = Path.GetDirectoryName(CredentialsPath);
                if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                var options = new JsonSerializerOptions { WriteIndented = true };
                string json = JsonSerializer.Serialize(credentials, options);
                File.WriteAllText(CredentialsPath, json);

                Console.WriteLine($"[SipCredentials] Credenciales guardadas en: {CredentialsPath}");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[SipCredentials] Error al guardar credenciales: {ex.Message}");
                // Rethrowing after logging lets the caller see that the save failed, unlike Load
                // and Delete, which swallow their errors.
                throw;
            }
        }

        /// <summary>
        /// Carga las credenciales desde el archivo JSON
        /// </summary>
        public static SipCredentials Load()
        {
            try
            {
                if (!File.Exists(CredentialsPath))
                {
                    Console.WriteLine("[SipCredentials] No se encontraron credenciales guardadas");
                    // Null means nothing is saved, so callers must check for it before reading any
                    // property.
                    return null;
                }

                string json = File.ReadAllText(CredentialsPath);
                // Malformed JSON throws and ends in the catch below, which also returns null, so
                // callers cannot tell a corrupt file from a missing one.
                var credentials = JsonSerializer.Deserialize<SipCredentials>(json);

                if (credentials != null)
                {
                    Console.WriteLine($"[SipCredentials] Credenciales cargadas desde: {CredentialsPath}");
                    Console.WriteLine($"[SipCredentials] Usuario: {credentials.Username}, Proxy: {credentials.Proxy}, Domain: {credentials.Domain}");
                }

                return credentials;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[SipCredentials] Error al cargar credenciales: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Elimina las credenciales guardadas
        /// </summary>
        public static void Delete()
        {
            try
            {
                // Deleting when no file exists does nothing, and a failed delete is only logged,
                // so the caller never learns whether the file was removed.
                if (File.Exists(CredentialsPath))
                {
                    File.Delete(CredentialsPath);
                    Console.WriteLine("[SipCredentials] Credenciales eliminadas");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[SipCredentials] Error al eliminar credenciales: {ex.Message}");
            }
        }
    }
}
