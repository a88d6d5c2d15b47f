using System.ComponentModel;
using System.Net;
using System.Text.Json.Nodes;
using Lorbenia.Core.Auth;
using Lorbenia.Core.Net;
using Xunit;

namespace Lorbenia.Tests.Desktop;

public class PermissionTests
{
    /// <summary>Answers pairing, PIN sign-in and the context by path; the context carries the grants
    /// it is handed at the time, or fails while <see cref="Down"/>.</summary>
    sealed class Server : HttpMessageHandler
    {
        /// <summary>
        /// Each context read deep-copies the grants, so replacing them changes only later reads.
        /// </summary>
        public JsonObject Grants = new();
        public int Contexts;
        public bool Down;

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            var json = request.RequestUri!.AbsolutePath switch
            {
                "/device/terminal/pair" => """{"device_token":"d1","terminal":{"id":"t1","name":"Till 1","code":"T1","store_id":"s1"},"store":{"id":"s1","name":"Main"},"tenant":{"id":"n1"}}""",
                "/auth/native/login" => """{"access_token":"a1","user":{"id":"u1","name":"Sari","role":"staff"}}""",
                "/auth/native/context" => Context(),
                _ => """{"settings":{}}""",
            };
            // A context that cannot be built fails the request as if the server were unreachable.
            if (json is null) throw new HttpRequestException("down");
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(json) });
        }

        string? Context()
        {
            Contexts++;
            if (Down) return null;
            return new JsonObject
            {
                ["currency"] = "IDR",
                ["role"] = new JsonObject { ["name"] = "Kasir pagi", ["owner"] = false },
                ["grants"] = Grants.DeepClone(),
                ["billing_warning"] = new JsonObject { ["amount"] = 1000 },
            }.ToJsonString();
        }
    }

    static async Task<(Session, Server)> SignedIn(JsonObject grants)
    {
        var server = new Server { Grants = grants };
        var session = new Session(new ApiClient(server), new DeviceStore(Directory.CreateTempSubdirectory().FullName));
        await session.PairWithCode("T-1", "terminal");
        await session.LoginPin("123456");
        return (session, server);
    }

    [Fact]
    public async Task Sign_in_reads_the_roles_grants_and_they_decide_over_the_role_rules()
    {
        var seen = new List<JsonObject>();
        var (session, _) = await SignedIn(new JsonObject
        {
            ["dashboard.view"] = true, ["reports.view"] = false, ["pos.void"] = "allow",
            ["pos.discount"] = "request", ["catalog.cost"] = false,
        });
        // The handler is attached after sign-in, so it sees only the forced read below.
        session.ContextRead += seen.Add;
        await session.RefreshPermissions(true);

        var p = session.Permissions;
        Assert.Equal(Stage.Ready, session.Stage);
        Assert.Equal("Kasir pagi", p!.RoleName);
        // A staff role is kept off the dashboard by the role rules; its grant lets it in.
        Assert.True(Grants.Shows(p, "staff", "dashboard"));
        // Without permissions nothing is shown, whatever the role.
        Assert.False(Grants.Shows(null, "staff", "dashboard"));
        Assert.False(Grants.Shows(p, "staff", "analytics"));
        // Where no grant speaks, the role rules decide: settings is shown to staff, analytics is
        // not.
        Assert.True(Grants.Shows(p, "staff", "settings"));
        Assert.Equal(Level.Allow, Grants.ModeOf(p, "staff", "pos.void"));
        Assert.Equal(Level.Request, Grants.ModeOf(p, "staff", "pos.discount"));
        // An action with no grant at all is denied.
        Assert.Equal(Level.Deny, Grants.ModeOf(p, "staff", "pos.refund"));
        // A false grant on the cost key denies viewing costs.
        Assert.False(Grants.Can(p, "staff", Grants.CostKey, "view"));
        Assert.Equal(1000, seen.Single()["billing_warning"]!["amount"]!.GetValue<int>());
    }

    [Fact]
    public async Task Refresh_rereads_only_when_forced_or_stale_and_keeps_the_grants_when_the_read_fails()
    {
        var (session, server) = await SignedIn(new JsonObject { ["pos.view"] = true });
        var changed = new List<string?>();
        ((INotifyPropertyChanged)session).PropertyChanged += (_, e) => changed.Add(e.PropertyName);

        server.Grants = new JsonObject { ["pos.view"] = false };
        var reads = server.Contexts;
        // Right after sign-in the grants are not stale, so an unforced refresh does not read the
        // context.
        await session.RefreshPermissions();
        Assert.Equal(reads, server.Contexts);
        Assert.True(Grants.Shows(session.Permissions, "staff", "pos"));

        await session.RefreshPermissions(true);
        Assert.Equal(reads + 1, server.Contexts);
        Assert.False(Grants.Shows(session.Permissions, "staff", "pos"));
        // A forced read with new grants raises a change on Permissions.
        Assert.Contains(nameof(Session.Permissions), changed);

        server.Down = true;
        // A failed read keeps the last grants rather than clearing them.
        await session.RefreshPermissions(true);
        Assert.False(Grants.Shows(session.Permissions, "staff", "pos"));
        Assert.NotNull(session.Permissions);
    }
}
