using System.Net.Http;
using System.Text.Json.Nodes;

namespace XboardVpn.Vpn;

/// Signs in to an Xboard panel and downloads its sing-box profile.
public sealed class XboardClient
{
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(15) };

    /// Returns the auth data that the panel's user calls take as their Authorization header.
    public async Task<string> LoginAsync(string panelUrl, string email, string password)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, panelUrl.TrimEnd('/') + "/api/v1/passport/auth/login")
        {
            Content = new FormUrlEncodedContent(new Dictionary<string, string> { ["email"] = email, ["password"] = password }),
        };
        var root = await SendAsync(request);
        return root["data"]!["auth_data"]!.GetValue<string>();
    }

    public async Task<string> GetSubscribeUrlAsync(string panelUrl, string authData)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, panelUrl.TrimEnd('/') + "/api/v1/user/getSubscribe");
        request.Headers.TryAddWithoutValidation("Authorization", authData);
        var root = await SendAsync(request);
        return root["data"]!["subscribe_url"]!.GetValue<string>();
    }

    /// The subscription URL already carries its token as a query, so the flag is appended with &.
    public async Task<JsonObject> GetProfileAsync(string subscribeUrl)
        => (await SendAsync(new(HttpMethod.Get, subscribeUrl + "&flag=sing-box"))).AsObject();

    private async Task<JsonNode> SendAsync(HttpRequestMessage request)
    {
        using (request)
        {
            using var resp = await _http.SendAsync(request);
            resp.EnsureSuccessStatusCode();
            return JsonNode.Parse(await resp.Content.ReadAsStringAsync())!;
        }
    }
}
