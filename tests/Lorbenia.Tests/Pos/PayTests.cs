using System.Net;
using System.Text.Json.Nodes;
using Lorbenia.Core.Auth;
using Lorbenia.Core.Net;
using Lorbenia.Core.Settings;
using Lorbenia.Desktop.Infrastructure;
using Lorbenia.Desktop.ViewModels;
using Xunit;

namespace Lorbenia.Tests.Pos;

/// <summary>A sale paid at the till reaches the server at once, or, with the server away, waits in
/// the outbox until the outbox sends it.</summary>
public class PayTests
{
    /// <summary>The API as the till sees it, answered in process; while Down every call fails as a lost link does.</summary>
    sealed class Server : HttpMessageHandler
    {
        public readonly string Terminal = Guid.NewGuid().ToString("N");
        public List<JsonObject> Sales { get; } = [];
        public bool Down { get; set; }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            if (Down) throw new HttpRequestException("down");
            var body = request.Content is null ? null : JsonNode.Parse(await request.Content.ReadAsStringAsync(ct)) as JsonObject;
            var reply = (request.Method.Method + " " + request.RequestUri!.AbsolutePath) switch
            {
                "POST /device/terminal/pair" => JsonNode.Parse($$$"""
                    {"device_token":"tok","device_id":"dev","terminal":{"id":"{{{Terminal}}}","name":"Till","code":"K01","store_id":"s1"},
                     "store":{"id":"s1","name":"Main","code":"TK"},"tenant":{"id":"t1","name":"Toko","business_type":"retail"}}
                    """),
                "POST /auth/native/login" => JsonNode.Parse("""{"access_token":"at","user":{"id":"u1","name":"Ani","role":"owner"}}"""),
                "GET /pos/catalog" => JsonNode.Parse("""{"products":[{"id":"p1","code":"SKU1","name":"Rice","price":10000,"qty":50}]}"""),
                "GET /register/current" => JsonNode.Parse("""{"session":{"id":"r1"}}"""),
                // A sale already booked under its client reference is answered, not booked twice.
                "POST /pos/sales" => Book(body!),
                _ => null,
            };
            return new HttpResponseMessage(reply is null ? HttpStatusCode.NotFound : HttpStatusCode.OK)
            {
                Content = new StringContent((reply ?? new JsonObject { ["code"] = "not_found" }).ToJsonString()),
            };
        }

        JsonObject Book(JsonObject sale)
        {
            if (!Sales.Any(s => s.Str("client_ref") == sale.Str("client_ref"))) Sales.Add(sale);
            return new JsonObject { ["sale"] = new JsonObject { ["id"] = "sale-" + Sales.Count, ["no_ref"] = sale.Str("no_ref") } };
        }
    }

    [Fact]
    public async Task Pay_posts_the_sale_or_queues_it_for_the_outbox()
    {
        var server = new Server();
        Services.Init();
        var api = new ApiClient(server);
        // The till's one client and session, on this server and a device store of its own.
        typeof(Services).GetProperty(nameof(Services.Api))!.SetValue(null, api);
        typeof(Services).GetProperty(nameof(Services.Session))!.SetValue(null,
            new Session(api, new DeviceStore(Directory.CreateTempSubdirectory().FullName)));
        Services.Session.Start();
        await Services.Session.PairWithCode("PAIR-1", "terminal");
        await Services.Session.LoginPin("1234");
        var pos = new PosViewModel(() => { }, () => { });
        try
        {
            while (pos.Loading) await Task.Delay(20);

            Assert.True(pos.Scan("SKU1"));
            Assert.True(pos.HasRegister);
            Assert.Null(await pos.Pay("cash", 20_000, [], "", ""));
            var sale = Assert.Single(server.Sales);
            Assert.Equal("r1", sale.Str("register_session_id"));
            Assert.Equal(20_000, sale["paid"]!.GetValue<long>());
            Assert.Equal("p1", sale["items"]![0]!.Str("product_id"));
            var done = Assert.IsType<DoneSheet>(pos.Sheet);
            Assert.False(done.Offline);
            Assert.Equal(10_000, done.Receipt.Change);
            Assert.Equal(sale.Str("no_ref"), done.Receipt.NoRef);
            pos.NewSale();
            Assert.True(pos.Empty);

            // The link drops: the next sale is kept, and sent once it is back.
            server.Down = true;
            Assert.True(pos.Scan("SKU1"));
            Assert.Null(await pos.Pay("card", 10_000, [], "", ""));
            Assert.True(Assert.IsType<DoneSheet>(pos.Sheet).Offline);
            Assert.Equal(1, pos.Outbox.Pending);
            Assert.Single(server.Sales);

            server.Down = false;
            await pos.Outbox.Drain();
            Assert.Equal(0, pos.Outbox.Pending);
            Assert.Equal(2, server.Sales.Count);
            Assert.Equal("card", server.Sales[1].Str("payment_method"));
            Assert.NotEqual(sale.Str("client_ref"), server.Sales[1].Str("client_ref"));
        }
        finally
        {
            pos.Dispose();
            File.Delete(Path.Combine(LocalSettings.Directory, $"pos-{server.Terminal}-s1.db"));
        }
    }
}
