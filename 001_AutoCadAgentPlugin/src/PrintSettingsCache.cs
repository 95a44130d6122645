/*
 * Plain classes that remember the last-used print settings and, for each document key, the merged
 * PDF name chosen in a session; they hold data only and carry no logic.
 */
using System;
using System.Collections.Generic;

namespace AutoCadAgentPlugin
{
    public class PrintSettingsCache
    {
        public string LastPrinter { get; set; }
        public string LastStyle { get; set; }
        public string LastOutput { get; set; }
        public double LastMarginLeft { get; set; }
        public double LastMarginRight { get; set; }
        public double LastMarginTop { get; set; }
        public double LastMarginBottom { get; set; }
        public string LastFileNamePattern { get; set; }
        public string LastFrameOptionMode { get; set; }
        public bool LastMergePdf { get; set; }
        /// <summary>
        /// Starts true, unlike the other flags, so a new cache, or one deserialized from data that
        /// lacks this property, prints object lineweights.
        /// </summary>
        public bool LastPrintObjectLineweights { get; set; } = true;
    }

    public class MergePdfDocumentCacheFile
    {
        public string CurrentSessionId { get; set; }
        /// <summary>
        /// Null until assigned; the keys are plain strings whose meaning is set by the code that
        /// fills the dictionary.
        /// </summary>
        public Dictionary<string, MergePdfDocumentCacheEntry> Documents { get; set; }
    }

    public class MergePdfDocumentCacheEntry
    {
        public string MergePdfFileName { get; set; }
        public string SessionId { get; set; }
        public DateTime UpdatedAtUtc { get; set; }
    }
}
