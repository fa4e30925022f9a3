/*
 * A single test starts the host, then checks that startup wrote the theme file and a built-in
 * image under its root, and that /api/state returns the current appearance name.
 */
using System.Net;
using System.Text.Json;
using Xunit;

namespace DorraVik.Tests;

public class StartTests
{
    [Fact]
    public void LoadCreatesThemeInstallsDefaultsAndServesTheEditorApi()
    {
        Host.Start();
        Assert.True(File.Exists(Path.Combine(Host.Root, "appearance", "theme.json")));
        Assert.True(File.Exists(Path.Combine(Host.Root, "appearance", "builtin", "b30-scene.png")));
        using var state = Host.Send(HttpMethod.Get, "/api/state");
        Assert.Equal(HttpStatusCode.OK, state.StatusCode);
        using var document = JsonDocument.Parse(Host.Text(state));
        Assert.Equal(AppearanceStore.Current.State.Name, document.RootElement.GetProperty("name").GetString());
        // The same route sent with key: false must be refused with 403 Forbidden.
        using var refused = Host.Send(HttpMethod.Get, "/api/state", key: false);
        Assert.Equal(HttpStatusCode.Forbidden, refused.StatusCode);
    }
}
