/*
 * Two data holders: XrefBindOptions carries the settings for a bind run, and XrefBindResult stores
 * its counts, issues and proxy sources. Summary turns that state into one message.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AutoCadAgentPlugin
{
  public sealed class XrefBindResult
  {
    public bool Success { get; set; }
    public int XrefCount { get; set; }
    public int BoundCount { get; set; }
    public int RelinkedCount { get; set; }
    public int ProxyObjectCount { get; set; }
    public string OutputPath { get; set; }
    public List<XrefBindIssue> Issues { get; } = new List<XrefBindIssue>();
    public List<XrefProxySource> ProxySources { get; } = new List<XrefProxySource>();

    public string Summary
    {
      get
      {
        // Success is checked first, so a successful result never lists its recorded issues.
        if (Success)
          return $"外部参照绑定完成：发现 {XrefCount} 个，修复路径 {RelinkedCount} 个，绑定 {BoundCount} 个，已另存为 {OutputPath}";

        if (Issues.Count == 0)
          return "外部参照绑定未完成。";

        // Each issue is written through its string form with a " - " prefix, one per line.
        return "外部参照绑定未完成：" + Environment.NewLine +
               string.Join(Environment.NewLine, Issues.Select(x => " - " + x));
      }
    }
  }

  public sealed class XrefBindOptions
  {
    public bool TryReloadBeforeBind { get; set; } = true;
    public bool InsertBind { get; set; }
    public bool SaveEvenWhenNoXrefs { get; set; }
    /// <summary>
    /// Callback from an XrefInfo to a path string, null until set.
    /// </summary>
    public Func<XrefInfo, string> ResolveMissingPath { get; set; }
  }
}
