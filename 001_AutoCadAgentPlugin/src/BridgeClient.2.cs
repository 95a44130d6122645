/*
 * Sends chat text to a local HTTP bridge service along with a snapshot of the active drawing. It
 * creates a server session on first use and reuses that session id afterwards.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace AutoCadAgentPlugin
{
    public class BridgeClient
    {
        private readonly HttpClient _http = new HttpClient
        {
            BaseAddress = new Uri("http://127.0.0.1:4017/")
        };
        private string _sessionId;
        /// <summary>
        /// If an id is already cached, this returns at once. Otherwise it posts an empty body to
        /// "session" and keeps the returned "sessionId", so a blank id makes the next call post
        /// again.
        /// </summary>
        public async Task EnsureSessionAsync()
        {
            if (!string.IsNullOrWhiteSpace(_sessionId))
            {
                return;
            }
            var createResp = await _http.PostAsync("session", null);
            createResp.EnsureSuccessStatusCode();
            var created = await createResp.Content.ReadFromJsonAsync<JsonElement>();
            _sessionId = created.GetProperty("sessionId").GetString();
        }
        public async Task<JsonElement> SendChatAsync(string text)
        {
            await EnsureSessionAsync();
            var doc = AcApp.DocumentManager.MdiActiveDocument;
            var payload = new
            {
                sessionId = _sessionId,
                text,
                cadContext = new
                {
                    activeDocument = doc?.Name,
                    path = doc?.Database?.Filename,
                    layers = CadActions.ListLayers()
                }
            };
            // A non-success status throws before parsing; otherwise the reply is returned as raw
            // JSON.
            var resp = await _http.PostAsJsonAsync("chat", payload);
            resp.EnsureSuccessStatusCode();
            return await resp.Content.ReadFromJsonAsync<JsonElement>();
        }
    }
}
