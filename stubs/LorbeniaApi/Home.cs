using System.Text.Json.Nodes;
using Lorbenia.Core.Net;

namespace Lorbenia.Api;

/// <summary>What the cashier's home reads: today's takings, the
/// attendance clock and the sales history, all computed from the recorded sales.</summary>
public static class HomeEndpoints
{
    public static void MapHome(this WebApplication app, State state)
    {
        app.MapGet("/sales/today", (HttpContext http, string? store) =>
        {
            lock (state.Gate)
            {
                if (AuthEndpoints.Who(state, http, out _) is { } refused) return refused;
                var zone = TimeZoneInfo.FindSystemTimeZoneById(state.Tenant.Timezone);
                var today = TimeZoneInfo.ConvertTime(DateTimeOffset.UtcNow, zone).Date;
                var sales = state.Sales.Where(s => (store is null || s.StoreId == store) && s.Status != "void"
                    && TimeZoneInfo.ConvertTime(s.CreatedAt, zone).Date == today).ToList();
                return Results.Ok(new
                {
                    total = sales.Sum(s => s.Total), paid = sales.Sum(s => Math.Min(s.Paid, s.Total)),
                    due = sales.Sum(s => Math.Max(0, s.Total - s.Paid)),
                    methods = sales.SelectMany(s => s.Payments.Select(p => (Sale: s, Method: Json.Str(p, "method"), Amount: Json.Long(p, "amount"))))
                        .GroupBy(p => p.Method)
                        .Select(g => new { payment_method = g.Key, total = g.Sum(p => p.Amount), transactions = g.Select(p => p.Sale).Distinct().Count() }),
                });
            }
        });

        app.MapGet("/sales", (HttpContext http, int? limit, int? offset, string? store, string? search, string? from, string? to, string? cashier_id) =>
        {
            lock (state.Gate)
            {
                if (AuthEndpoints.Who(state, http, out _) is { } refused) return refused;
                var zone = TimeZoneInfo.FindSystemTimeZoneById(state.Tenant.Timezone);
                string Day(Sale s) => TimeZoneInfo.ConvertTime(s.CreatedAt, zone).ToString("yyyy-MM-dd");
                var found = state.Sales.Where(s => (store is null || s.StoreId == store)
                        && (cashier_id is null || s.CashierId == cashier_id)
                        && (search is null || s.NoRef.Contains(search, StringComparison.OrdinalIgnoreCase))
                        && (from is null || Day(s).CompareTo(from) >= 0)
                        && (to is null || Day(s).CompareTo(to) <= 0))
                    .OrderByDescending(s => s.CreatedAt).ToList();
                return Results.Ok(new
                {
                    sales = found.Skip(offset ?? 0).Take(limit ?? 25).Select(s => new
                    {
                        s.Id, s.NoRef, s.CreatedAt, s.Total, s.Status, s.PaymentMethod, items = s.Items.Select(i => i.DeepClone()),
                    }),
                    total = found.Count,
                });
            }
        });

        app.MapGet("/attendance/clock", (HttpContext http) =>
        {
            lock (state.Gate)
            {
                if (AuthEndpoints.Who(state, http, out var login) is { } refused) return refused;
                return Results.Ok(new
                {
                    sessions = state.Attendance.Where(c => c.UserId == login.UserId).OrderByDescending(c => c.ClockIn).Take(20)
                        .Select(c => new { c.Id, c.ClockIn, c.ClockOut }),
                });
            }
        });

        app.MapPost("/attendance/clock", (HttpContext http, JsonObject body) =>
        {
            lock (state.Gate)
            {
                if (AuthEndpoints.Who(state, http, out var login) is { } refused) return refused;
                var open = state.Attendance.FirstOrDefault(c => c.UserId == login.UserId && c.ClockOut is null);
                if (Json.Str(body, "action") == "in")
                {
                    if (open is not null) return Api.Error(409, "already_clocked_in", "Already clocked in.");
                    state.Attendance.Add(new Clock { Id = Guid.NewGuid().ToString("N"), UserId = login.UserId, ClockIn = DateTimeOffset.UtcNow });
                }
                else
                {
                    if (open is null || open.Id != Json.Str(body, "session_id")) return Api.Error(409, "not_clocked_in", "Not clocked in.");
                    open.ClockOut = DateTimeOffset.UtcNow;
                }
                return Results.Ok(new { });
            }
        });
    }
}
