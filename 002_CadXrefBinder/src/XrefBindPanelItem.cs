/*
 * Holds one row of the binding panel as a bindable object. Each property setter stores its value
 * and raises PropertyChanged, so bound views update, and null strings are stored as empty. Setting
 * FilePath also derives FileName. Setting OutputPath recomputes CanOpenOutput from whether that
 * file exists at that moment.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;

namespace CadXrefBinder
{
    public sealed class XrefBindPanelItem : INotifyPropertyChanged
    {
        private int index;
        private string fileName = string.Empty;
        private string filePath = string.Empty;
        private string outputPath = string.Empty;
        private string remark = string.Empty;
        private bool isPlaceholder;
        private bool canOpenOutput;

        public int Index
        {
            get { return index; }
            set { index = value; OnPropertyChanged(); }
        }

        public string FileName
        {
            get { return fileName; }
            set { fileName = value ?? string.Empty; OnPropertyChanged(); }
        }

        public string FilePath
        {
            get { return filePath; }
            // FileName is set first and raises its own notification, then FilePath's notification
            // follows.
            set { filePath = value ?? string.Empty; FileName = string.IsNullOrWhiteSpace(filePath) ? string.Empty : Path.GetFileName(filePath); OnPropertyChanged(); }
        }

        public string OutputPath
        {
            get { return outputPath; }
            // Existence is checked only when this setter runs. A file created or deleted later
            // does not change CanOpenOutput until OutputPath is set again.
            set { outputPath = value ?? string.Empty; CanOpenOutput = !string.IsNullOrWhiteSpace(outputPath) && File.Exists(outputPath); OnPropertyChanged(); }
        }

        public string Remark
        {
            get { return remark; }
            set { remark = value ?? string.Empty; OnPropertyChanged(); }
        }

        public bool IsPlaceholder
        {
            get { return isPlaceholder; }
            set { isPlaceholder = value; OnPropertyChanged(); }
        }

        public bool CanOpenOutput
        {
            get { return canOpenOutput; }
            set { canOpenOutput = value; OnPropertyChanged(); }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling property's name, so each setter notifies for
        /// itself without a string literal.
        /// </summary>
        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

}
