using System.Net;
using System.Text.Json.Nodes;
using Lorbenia.Core.Net;
using Lorbenia.Core.Pos;
using Xunit;

namespace Lorbenia.Tests.Core;

public class OutboxTests
{
    /// <summary>Answers each POST /pos/sales by the sale's client reference, as the server would.</summary>
    sealed class Server(Func<JsonObject, HttpResponseMessage> answer) : HttpMessageHandler
    {
        /// <summary>
        /// Client references in the order the sales reached the server.
        /// </summary>
        public List<string> Seen { get; } = [];
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            Assert.Equal("/pos/sales", request.RequestUri!.AbsolutePath);
            var body = (JsonObject)JsonNode.Parse(await request.Content!.ReadAsStringAsync(ct))!;
            Seen.Add(body.Str("client_ref"));
            return answer(body);
        }
    }

    static HttpResponseMessage Reply(HttpStatusCode status, string json) => new(status) { Content = new StringContent(json) };

    static LocalDb Queue(params string[] refs)
    {
        var db = new LocalDb("t", Directory.CreateTempSubdirectory().FullName);
        foreach (var r in refs) db.Enqueue(r, new JsonObject { ["client_ref"] = r, ["total"] = 1000 });
        return db;
    }

    [Fact]
    public async Task Drain_sends_in_order_parks_refused_sales_and_stops_when_offline()
    {
        using var db = Queue("a", "b", "c", "d");
        // a is accepted with a quota, b is refused with 422, and anything else behaves as if the
        // network were down.
        var server = new Server(body => body.Str("client_ref") switch
        {
            "a" => Reply(HttpStatusCode.Created, """{"sale":{"id":"1"},"quota":{"state":"near","used":90,"limit":100}}"""),
            "b" => Reply(HttpStatusCode.UnprocessableEntity, """{"code":"serial_sold","error":"sold","conflict_id":"x9"}"""),
            _ => throw new HttpRequestException("down"),
        });
        var outbox = new Outbox(new ApiClient(server), db);
        JsonObject? quota = null;
        outbox.Quota += q => quota = q;

        await outbox.Drain();

        // d is never sent, because the drain stops at the first network failure, on c.
        Assert.Equal(["a", "b", "c"], server.Seen);
        // The quota in a's reply is passed on through the Quota event.
        Assert.Equal("near", quota.Str("state"));
        Assert.Equal(2, outbox.Pending);                 // c and d wait for the connection
        // A 422 parks the sale with the server's code, conflict id and status, and it leaves the
        // queue.
        var failed = Assert.Single(db.FailedSales());
        Assert.Equal(("b", "serial_sold", "x9", 422), (failed.ClientRef, failed.Code, failed.ConflictId, failed.Status));
        Assert.False(outbox.Syncing);
    }

    [Fact]
    public async Task A_server_fault_keeps_the_sale_queued_and_a_retried_failure_is_sent_again()
    {
        using var db = Queue("a");
        var calls = 0;
        // The first answer is 502, the second 409, and every later one 200.
        var outbox = new Outbox(new ApiClient(new Server(_ => ++calls switch
        {
            1 => Reply(HttpStatusCode.BadGateway, "{}"),
            2 => Reply(HttpStatusCode.Conflict, """{"code":"duplicate"}"""),
            _ => Reply(HttpStatusCode.OK, "{}"),
        })), db);

        await outbox.Drain();
        // A 502 leaves the sale queued and does not count it as failed.
        Assert.Equal((1, 0), (outbox.Pending, outbox.FailedCount));
        await outbox.Drain();
        // A 409 parks it as failed.
        Assert.Equal((0, 1), (outbox.Pending, outbox.FailedCount));
        // Retry puts the parked sale back in the queue, so the next drain sends it and the 200
        // clears both counts.
        db.Retry(db.FailedSales()[0].Id);
        await outbox.Drain();
        Assert.Equal((0, 0), (outbox.Pending, outbox.FailedCount));
    }
}
