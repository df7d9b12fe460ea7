/*
 * Lets the user choose a measurement configuration file name, either by reusing the last full file
 * name or through a standard open or save dialog. The chosen path, its bare file name and the
 * requested action are handed to Measurement.PulsePowerMeterDeviceConfig.SetCfgAction. None of
 * these methods reads or writes the file itself.
 */
using Microsoft.Win32;
using System.IO;


namespace DradaLio.Shared.Files
{
    public class FileDialogs
    {
        /// <summary>
        /// Requested operation passed to SetCfgAction; idle is not passed by any method here.
        /// </summary>
        public enum measCfgActions { idle, OpenNewMeasCfg, OpenMeasCfg, SaveMeasCfg };

        public static void OpenNewConfigFile()
        {
            // A new configuration has no file yet, so both name arguments are null.
            Measurement.PulsePowerMeterDeviceConfig.SetCfgAction(null, null, measCfgActions.OpenNewMeasCfg);
        }

        public static void OpenRecentConfigFile()
        {
            string fnameFull = Measurement.PulsePowerMeterDeviceConfig.LastFullCfgFilename;
            // An empty remembered name falls back to the dialog. The property must not be null,
            // since Length is read directly.
            if (fnameFull.Length > 0)
            {
                Measurement.PulsePowerMeterDeviceConfig.SetCfgAction(fnameFull, Path.GetFileName(fnameFull), measCfgActions.OpenMeasCfg);
            }
            else
            {
                OpenConfigFileDialog();
            }
        }

        public static void OpenConfigFileDialog()
        {
            OpenFileDialog openFileDlg = new OpenFileDialog();
            openFileDlg.Multiselect = false;
            openFileDlg.Title = "Open Configuration Files List";
            openFileDlg.Filter = "Text files (*.bpv)|*.bpv";
            openFileDlg.InitialDirectory = FileSave.MeasConfigsDir;
            // ShowDialog returns false or null when nothing was chosen, so only an explicit true
            // goes ahead.
            bool? NotCancelled = openFileDlg.ShowDialog();
            if (NotCancelled == true)
            {
                Measurement.PulsePowerMeterDeviceConfig.SetCfgAction(openFileDlg.FileName, Path.GetFileName(openFileDlg.FileName), measCfgActions.OpenMeasCfg);
            }
        }

        public static void SaveConfigFile()
        {
            string fnameFull = Measurement.PulsePowerMeterDeviceConfig.LastFullCfgFilename;
            // Same fallback as OpenRecentConfigFile: with no remembered name, Save behaves as Save
            // As.
            if (fnameFull.Length > 0)
            {
                Measurement.PulsePowerMeterDeviceConfig.SetCfgAction(fnameFull, Path.GetFileName(fnameFull), measCfgActions.SaveMeasCfg);
            }
            else
            {
                SaveConfigFileAsDialog();
            }
        }

        public static void SaveConfigFileAsDialog()
        {
            SaveFileDialog saveFileDlg = new SaveFileDialog();
            saveFileDlg.Filter = "Text files (*.bpv)|*.bpv";
            saveFileDlg.Title = "Save Configuration As...";
            saveFileDlg.InitialDirectory = FileSave.MeasConfigsDir;
            bool? NotCancelled = saveFileDlg.ShowDialog();
            if (NotCancelled == true)
            {
                Measurement.PulsePowerMeterDeviceConfig.SetCfgAction(saveFileDlg.FileName, Path.GetFileName(saveFileDlg.FileName), measCfgActions.SaveMeasCfg);
            }
        }
    }
}
