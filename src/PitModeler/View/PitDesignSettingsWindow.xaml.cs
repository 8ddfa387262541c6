/*
 * Settings dialog for choosing the ramp, face and berm layers. Construction fills the three combo
 * boxes with the drawing's layer names and preselects the stored values. OK writes the selections
 * to the user-scoped Settings, saves them, closes the window and echoes the values to the command
 * line. Cancel closes without saving.
 */
using System.Collections.Generic;
using System.Reflection;
using System;
using System.Windows;
using System.Windows.Controls;
using PitModeler.Properties;

namespace PitModeler.View
{
    [Obfuscation(Exclude = true, ApplyToMembers = true)]
    public partial class PitDesignSettingsWindow : Window
    {
        public PitDesignSettingsWindow()
        {
            InitializeComponent();

            // Loads the item lists before anything selects from them; selecting a saved name needs
            // the list already in place.
            LoadLayers();
            LoadSettings();
        }

        private void LoadLayers()
        {
            List<string> layers = CivilUtils.GetAllLayerNames();

            // All three combo boxes share one list instance.
            comboRampLayer.ItemsSource = layers;
            comboFaceLayer.ItemsSource = layers;
            comboBermLayer.ItemsSource = layers;

            comboRampLayer.SelectedItem = Settings.Default.RampLayer;
            comboFaceLayer.SelectedItem = Settings.Default.FaceLayer;
            comboBermLayer.SelectedItem = Settings.Default.BermLayer;
        }

        private void LoadSettings()
        {
        }

        private void SaveSettings()
        {
            // Salvar configurações de layers
            Settings.Default.RampLayer = comboRampLayer.SelectedItem?.ToString() ?? "0";
            Settings.Default.FaceLayer = comboFaceLayer.SelectedItem?.ToString() ?? "0";
            Settings.Default.BermLayer = comboBermLayer.SelectedItem?.ToString() ?? "0";

            // Persistir as configurações no arquivo
            Settings.Default.Save();
        }

        private void BtnOK_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // If saving throws, Close is skipped, so the window stays open and the error is
                // written to the command line instead.
                SaveSettings();
                this.Close();
                Manager.DocEditor.WriteMessage("\nSettings saved successfully.");

                // Add debug of saved values
                string rampLayer = GlobalSettings.RampLayer;
                string faceLayer = GlobalSettings.FaceLayer;
                string bermLayer = GlobalSettings.BermLayer;

                Manager.DocEditor.WriteMessage($"\nRamp Layer: {rampLayer}");
                Manager.DocEditor.WriteMessage($"\nFace Layer: {faceLayer}");
                Manager.DocEditor.WriteMessage($"\nBerm Layer: {bermLayer}");
                Manager.DocEditor.WriteMessage("\n");
            }
            catch (Exception ex)
            {
                Manager.DocEditor.WriteMessage($"\nError saving settings: {ex.Message}");
            }
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
