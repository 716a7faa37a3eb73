/*
 * A dialog that shows the saved codecs sorted by priority, along with the force-codec checkbox,
 * and saves them on confirm. The config is loaded once, from the constructor. A successful save
 * closes the dialog with DialogResult true. A save error shows a message and leaves the dialog
 * open.
 */
using System;
using System.Linq;
using System.Windows;

namespace Softphone
{
    /// <summary>
    /// Ventana de selección de códecs
    /// </summary>
    public partial class CodecSelectionWindow : Window
    {
        /// <summary>
        /// Assigned in LoadCodecs, which the constructor calls, before any click handler can run.
        /// </summary>
        private CodecConfig _config;
        
        public CodecSelectionWindow()
        {
            InitializeComponent();
            LoadCodecs();
        }
        
        private void LoadCodecs()
        {
            _config = CodecConfig.Load();
            
            // Ordenar códecs por prioridad
            var sortedCodecs = _config.Codecs.OrderBy(c => c.Priority).ToList();
            
            // The sorted list is a new sequence holding the same CodecInfo objects as
            // _config.Codecs. Changes to those items are therefore what Save writes, while the
            // saved order stays the original list order.
            CodecListBox.ItemsSource = sortedCodecs;
            ForceCodecCheckBox.IsChecked = _config.ForceCodecForInputs;
        }
        
        private void Save_Click(object sender, RoutedEventArgs e)
        {
            // Guardar configuración
            _config.ForceCodecForInputs = ForceCodecCheckBox.IsChecked == true;
            try
            {
                // On failure the handler returns before DialogResult is set, so the window stays
                // open for another try.
                _config.Save();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error al guardar configuración: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            
            // Mostrar mensaje de configuración guardada sin reinicio
            MessageBox.Show("Los códecs se han actualizado correctamente.\n\nLa nueva configuración se aplicará en la próxima llamada.", "Configuración de códecs guardada", MessageBoxButton.OK, MessageBoxImage.Information);
            DialogResult = true;
            Close();
        }
        
        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
