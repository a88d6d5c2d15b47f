namespace Lorbenia.Api;

/// <summary>The shelf-label list of the till (each active product, or each of its variants, with the code and
/// price a label prints) and the readiness probe of the device room's diagnostics.</summary>
public static class LabelsEndpoints
{
    public static void MapLabels(this WebApplication app, State state)
    {
        app.MapGet("/readyz", () => Results.Ok(new { status = "ready" }));

        app.MapGet("/pos/labels", (HttpContext http, int? limit, string? q) =>
        {
            lock (state.Gate)
            {
                if (AuthEndpoints.Who(state, http, out _) is { } refused) return refused;
                var text = (q ?? "").Trim();
                bool Has(string s) => s.Contains(text, StringComparison.OrdinalIgnoreCase);
                var items = state.Products.Where(p => p.Status)
                    .SelectMany(p => p.Variants.Count == 0
                        ? [new { name = p.Name, variant_name = "", code = p.Code, price = p.Price }]
                        : p.Variants.Select(v => new { name = p.Name, variant_name = v.Name, code = v.Code, price = v.Price > 0 ? v.Price : p.Price }))
                    .Where(i => Has(i.name) || Has(i.variant_name) || Has(i.code))
                    .OrderBy(i => i.name, StringComparer.OrdinalIgnoreCase).Take(limit ?? 200).ToList();
                return Results.Ok(new { items });
            }
        });
    }
}
