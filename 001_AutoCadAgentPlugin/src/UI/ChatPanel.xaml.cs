/*
 * Code-behind for the chat panel. The three button handlers all write to the read-only output box
 * through Append. Send forwards the trimmed prompt to the bridge client and prints the returned
 * plan as indented JSON.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Text.Json;

namespace AutoCadAgentPlugin.UI
{
    public partial class ChatPanel : UserControl
    {
        private readonly BridgeClient _bridge = new BridgeClient();

        public ChatPanel()
        {
            InitializeComponent();
            OutputBox.Text = "QCAD Agent 已就绪。\r\n";
        }

        /// <summary>
        /// Being async void, any exception escaping here would go unobserved, so failures are
        /// caught and printed instead. The input is cleared only after a successful reply, so the
        /// text stays available for another try.
        /// </summary>
        private async void Send_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var prompt = InputBox.Text.Trim();
                // Blank or whitespace-only input returns without writing anything.
                if (string.IsNullOrWhiteSpace(prompt)) return;

                Append("> 任务：" + prompt);

                var result = await _bridge.SendChatAsync(prompt);

                Append("< 计划返回：");
                Append(JsonSerializer.Serialize(result, new JsonSerializerOptions { WriteIndented = true }));

                InputBox.Clear();
            }
            catch (Exception ex)
            {
                Append("[错误] " + ex.Message);
            }
        }

        private void ListLayers_Click(object sender, RoutedEventArgs e)
        {
            var layers = CadActions.ListLayers();
            Append("< 当前图层：" + string.Join(", ", layers));
        }

        private void RunLisp_Click(object sender, RoutedEventArgs e)
        {
            CadActions.RunLisp("(princ \"QCAD Agent Lisp OK\")");
            Append("< 已发送测试 Lisp 到 AutoCAD 命令行。");
        }

        /// <summary>
        /// Each entry is followed by a blank line, and the box scrolls so the newest entry is
        /// visible.
        /// </summary>
        private void Append(string text)
        {
            OutputBox.AppendText(text + "\r\n\r\n");
            OutputBox.ScrollToEnd();
        }
    }
}
