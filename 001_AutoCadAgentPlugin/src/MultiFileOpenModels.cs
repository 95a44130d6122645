/*
 * Plain data for the multi-file open window and the font repair that goes with it: one grid row
 * per DWG path (shaped like the xref binder's panel row), the font substitution settings that are
 * saved as JSON, and one font file found in a font folder.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;

namespace AutoCadAgentPlugin
{
    /// <summary>
    /// One row of the multi-file open grid. Every setter raises PropertyChanged and stores null
    /// strings as empty; setting FilePath also sets FileName.
    /// </summary>
    public class MultiFileOpenItem : INotifyPropertyChanged
    {
        private int _index;
        private string _fileName = "";
        private string _filePath = "";
        private string _remark = "";
        private bool _isPlaceholder;

        public int Index
        {
            get => _index;
            set { _index = value; OnPropertyChanged(); }
        }

        public string FileName
        {
            get => _fileName;
            set { _fileName = value ?? ""; OnPropertyChanged(); }
        }

        public string FilePath
        {
            get => _filePath;
            set { _filePath = value ?? ""; FileName = string.IsNullOrWhiteSpace(_filePath) ? "" : Path.GetFileName(_filePath); OnPropertyChanged(); }
        }

        public string Remark
        {
            get => _remark;
            set { _remark = value ?? ""; OnPropertyChanged(); }
        }

        public bool IsPlaceholder
        {
            get => _isPlaceholder;
            set { _isPlaceholder = value; OnPropertyChanged(); }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    /// <summary>
    /// The fonts put in place of missing ones. A font is a file name; its path is the folder it was
    /// found in. ReplacementMode is "Permanent" or "Temporary".
    /// </summary>
    public class FontSubstitutionSettings
    {
        public string RegularFont { get; set; } = "";
        public string RegularFontPath { get; set; } = "";
        public string BigFont { get; set; } = "";
        public string BigFontPath { get; set; } = "";
        public List<string> FontPaths { get; set; } = new List<string>();
        public string ReplacementMode { get; set; } = "Temporary";
    }

    /// <summary>
    /// A font file found in a font folder.
    /// </summary>
    public class CadFontInfo
    {
        public string Name { get; set; }
        public string Directory { get; set; }
        public string FullPath { get; set; }
        public bool IsBigFont { get; set; }
    }
}
