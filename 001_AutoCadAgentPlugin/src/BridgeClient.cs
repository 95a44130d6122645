/*
 * Talks to the local assistant service over HTTP. EnsureSessionAsync gets a session id once, and
 * SendChatAsync reuses it to post each chat message with the active drawing's name, path and layer
 * names, returning the service's JSON reply unparsed.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;

namespace AutoCadAgentPlugin;

public class BridgeClient
{
    private readonly HttpClient _http = new()
    {
        BaseAddress = new Uri("http://127.0.0.1:4017/")
    };

    /// <summary>
    /// Stays null until the session endpoint returns a non-blank id, so a null or blank id makes
    /// the next call ask for a session again.
    /// </summary>
    private string? _sessionId;

    public async Task EnsureSessionAsync()
    {
        if (!string.IsNullOrWhiteSpace(_sessionId))
        {
            return;
        }

        var response = await _http.PostAsync("session", null);
        response.EnsureSuccessStatusCode();

        var json = await response.Content.ReadFromJsonAsync<JsonElement>();
        _sessionId = json.GetProperty("sessionId").GetString();
    }

    public async Task<JsonElement> SendChatAsync(string text)
    {
        await EnsureSessionAsync();

        var doc = Application.DocumentManager.MdiActiveDocument;
        var payload = new
        {
            sessionId = _sessionId,
            text,
            drawing = new
            {
                name = doc?.Name,
                path = doc?.Database?.Filename,
                layers = CadActions.ListLayers()
            }
        };

        var response = await _http.PostAsJsonAsync("chat", payload);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }
}
