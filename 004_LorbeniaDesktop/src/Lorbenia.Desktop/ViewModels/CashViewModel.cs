/*
 * Drives the cash-register screen: it reads the current register session and its cash summary from
 * the API, records cash movements, opens or closes the register, starts an overtime session behind
 * an approval, and builds or prints session reports. Load is the hub: the constructor calls it,
 * and each successful open, close, movement or overtime call runs it again so State, the summary
 * strings and Moves match the server. Load sets sessionId, closedId and NeedsOvertime, and the
 * commands read them back. overtimeApproval carries an approval id from RequestOvertime or a PIN
 * exchange into OpenOvertime. Report keeps its rows in report for printing and copies them into
 * Paper for display.
 */
using System.Collections.ObjectModel;
using System.Text.Json.Nodes;
using Lorbenia.Core.Auth;
using Lorbenia.Core.Net;
using Lorbenia.Core.Pos;
using Lorbenia.Core.Text;
using Lorbenia.Desktop.Infrastructure;
using static Lorbenia.Desktop.Infrastructure.Services;
using Lorbenia.Hardware;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Lorbenia.Desktop.ViewModels;

public sealed partial class CashViewModel : ViewModelBase
{
    /// <summary>
    /// State takes the values "loading", "open", "closed" or "busy". Changes to State notify IsOpen
    /// and IsClosed, so neither is true while the first Load is still running.
    /// </summary>
    public bool IsOpen => State == "open";
    public bool IsClosed => State == "closed";
    /// <summary>
    /// True while a movement kind chosen through StartMove is active. Cancel or a successful
    /// SaveMove clears Kind and hides the form.
    /// </summary>
    public bool Moving => Kind.Length > 0;
    public bool HasPaper => PaperTitle.Length > 0;
    public bool HasMoves => Moves.Count > 0;
    /// <summary>
    /// Changes to Kind do not notify this property, so StartMove raises it by hand.
    /// </summary>
    public string MoveTitle => Kind.Length > 0 ? L.T("cash.kind." + Kind) : "";
    public string Register => L.T("home.register.label", Services.Session.Binding?.TerminalCode ?? "");

    /// <summary>
    /// Builds the escaped query that the register endpoints share. For example, terminal code "R 1"
    /// and store "s1" give "register=R%201&amp;store=s1".
    /// </summary>
    private static string Query =>
        "register=" + Uri.EscapeDataString(Services.Session.Binding.TerminalCode) +
        "&store=" + Uri.EscapeDataString(Services.Session.Binding.StoreId);

    private readonly ApiClient api = Services.Api;
    /// <summary>
    /// An empty value means no session is open. Load sets it, and SaveMove and CloseRegister send
    /// it as session_id.
    /// </summary>
    private string sessionId = "";
    /// <summary>
    /// Holds the last built report for PrintReport. It stays set after ClosePaper, so the report
    /// can still be printed.
    /// </summary>
    private List<ReportRow> report = [];
    private string reportTitle = "";

    public ObservableCollection<MoveRow> Moves { get; } = [];
    public ObservableCollection<PaperRow> Paper { get; } = [];

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsOpen), nameof(IsClosed))]
    private string state = "loading";

    [ObservableProperty] private string openedAt = "";
    [ObservableProperty] private string opening = "";
    [ObservableProperty] private string cashSales = "";
    [ObservableProperty] private string added = "";
    [ObservableProperty] private string removed = "";
    [ObservableProperty] private string petty = "";
    [ObservableProperty] private string expected = "";
    [ObservableProperty] private string sales = "";
    [ObservableProperty] private string count = "";
    /// <summary>
    /// Setting Kind also notifies Moving.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Moving))] private string kind = "";
    [ObservableProperty] private string amount = "";
    [ObservableProperty] private string note = "";
    /// <summary>
    /// True while the close form is showing. StartClose sets it, and Cancel or a successful close
    /// clears it.
    /// </summary>
    [ObservableProperty] private bool closing;
    [ObservableProperty] private string counted = "";
    [ObservableProperty] private string openAmount = "";
    [ObservableProperty] private bool busy;
    [ObservableProperty] private string error = "";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasPaper))] private string paperTitle = "";
    /// <summary>
    /// Id of the last closed session from Load. OpenOvertime sends it as session_id, or sends null
    /// when it is empty.
    /// </summary>
    private string closedId = "";
    /// <summary>
    /// Approval id from polling or from a PIN exchange. OpenOvertime clears it whether the call
    /// succeeds or fails, so one approval is used at most once.
    /// </summary>
    private string overtimeApproval = "";

    public CashViewModel()
    {
        // The task is not awaited, so the constructor returns before the data arrives and State
        // stays "loading" until then.
        Load();
    }

    [ObservableProperty] private string settled = "";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(NeedsPin))] private bool needsOvertime;

    [ObservableProperty] private string overtimeReason = "";
    [ObservableProperty] private string overtimePin = "";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(NeedsPin))] private bool overtimeApproved;
    [ObservableProperty] private bool overtimeWaiting;
    /// <summary>
    /// True only for the "staff" role, while overtime is needed and not yet approved. A user with
    /// any other role never sees the PIN path.
    /// </summary>
    public bool NeedsPin => NeedsOvertime && !OvertimeApproved
        && Services.Session.Current?.Role == "staff";

    [RelayCommand]
    private async Task RequestOvertime()
    {
        Error = "";
        try
        {
            var binding = Services.Session.Binding;
            // Asks for an overtime approval with amount 0. The reason and the terminal code go in
            // the payload.
            var response = await api.Post("/pos/approvals", new JsonObject
            {
                ["kind"] = "overtime",
                ["amount"] = 0,
                ["store_id"] = binding.StoreId,
                ["payload"] = new JsonObject
                {
                    ["reason"] = OvertimeReason.Trim(),
                    ["summary"] = binding.TerminalCode,
                },
            });
            var id = Json.Str(Json.Obj(response, "approval"), "id");
            OvertimeWaiting = true;
            // Polls every 2 seconds for up to 5 minutes, which is about 150 requests at most.
            var until = DateTime.UtcNow.AddMinutes(5);
            var status = "pending";
            while (status == "pending" && DateTime.UtcNow < until)
            {
                await Task.Delay(2000);
                try
                {
                    status = Json.Str(Json.Obj(
                        await api.Get("/pos/approvals/" + id), "approval"), "status");
                }
                catch (ApiException e) when (e.Offline)
                {
                    // Offline errors count as still pending, so a dropped connection does not end
                    // the wait. Other API errors jump to the outer catch and stop the polling.
                    status = "pending";
                }
            }
            OvertimeWaiting = false;
            if (status == "approved")
            {
                overtimeApproval = id;
                OvertimeApproved = true;
                return;
            }
            // Any final status other than "approved" or "rejected", including one still pending
            // when time runs out, shows the expired message.
            Error = L.T("pos.approval." + (status == "rejected" ? "rejected" : "expired"));
        }
        catch (ApiException e)
        {
            OvertimeWaiting = false;
            Error = Approvals.Message(e);
        }
    }

    [RelayCommand]
    private async Task OpenOvertime()
    {
        long minor;
        try
        {
            // A blank amount means an opening balance of zero. Format and overflow errors both
            // show the amount error.
            minor = OpenAmount.Trim().Length == 0 ? 0 : Services.Settings.ParseMinor(OpenAmount);
        }
        catch (Exception e) when (e is FormatException or OverflowException)
        {
            Error = L.T("pos.err.amount");
            return;
        }
        // The reason is checked before any request is sent.
        if (OvertimeReason.Trim().Length == 0)
        {
            Error = L.T("cash.overtime.reason.required");
            return;
        }
        Busy = true;
        Error = "";
        try
        {
            var binding = Services.Session.Binding;
            // The PIN is exchanged only when no approval id exists yet, so an approval already
            // granted by polling is used instead.
            if (overtimeApproval.Length == 0 && OvertimePin.Trim().Length > 0)
            {
                overtimeApproval = await Approvals.ExchangePin(
                    api, "overtime", 0, binding.StoreId, OvertimePin.Trim(),
                    new JsonObject
                    {
                        ["reason"] = OvertimeReason.Trim(),
                        ["summary"] = binding.TerminalCode,
                    });
                OvertimePin = "";
            }
            // Each optional id is sent as JSON null when it is empty.
            await api.Post("/register/overtime", new JsonObject
            {
                ["session_id"] = closedId.Length > 0 ? closedId : null,
                ["store_id"] = binding.StoreId,
                ["register_code"] = binding.TerminalCode,
                ["reason"] = OvertimeReason.Trim(),
                ["approval_id"] = overtimeApproval.Length > 0 ? overtimeApproval : null,
                ["terminal_token"] = binding.Token,
                ["opening_balance"] = minor,
            });
            // Resets the approval and form fields so the next overtime starts fresh.
            overtimeApproval = "";
            OvertimeApproved = false;
            OvertimeReason = "";
            OpenAmount = "";
            Services.Toasts.Success(L.T("cash.opened.done"));
            await Load();
        }
        catch (ApiException e)
        {
            // After a failure the approval is dropped as well, so the user must ask again or enter
            // a PIN again.
            overtimeApproval = "";
            OvertimeApproved = false;
            Error = Approvals.Message(e);
        }
        Busy = false;
    }

    [RelayCommand]
    public async Task Load()
    {
        try
        {
            var data = await api.Get("/register/current?" + Query);
            var current = Json.Obj(data, "session");
            sessionId = Json.Str(current, "id");
            // A missing or empty session id means the register is closed.
            State = sessionId.Length > 0 ? "open" : "closed";
            var summary = Json.Obj(data, "summary");
            OpenedAt = L.T("home.register.since", Fmt.Stamp(Json.Str(current, "opened_at")));
            Opening = Fmt.Money(Json.Long(summary, "opening_balance"));
            // Cash sales are cash_in minus cash_out. For example, 12000 minus 2500 gives 9500
            // minor units, which are then formatted.
            CashSales = Fmt.Money(Json.Long(summary, "cash_in") - Json.Long(summary, "cash_out"));
            Added = Fmt.Money(Json.Long(summary, "cash_added"));
            Removed = Fmt.Money(Json.Long(summary, "cash_removed"));
            Petty = Fmt.Money(Json.Long(summary, "petty_cash"));
            Settled = Fmt.Money(Json.Long(summary, "settled_cash"));
            // Overtime only applies while no session is open.
            NeedsOvertime = Json.Bool(data, "overtime_required") && sessionId.Length == 0;
            closedId = Json.Str(Json.Obj(data, "closed_session"), "id");
            Expected = Fmt.Money(Json.Long(summary, "expected"));
            Sales = Fmt.Money(Json.Long(summary, "total"));
            Count = Json.Long(summary, "transactions").ToString(Fmt.Culture);
        }
        catch (ApiException e)
        {
            // "register_in_use" sets State to "busy" with its own message. Any other API error
            // sets it to "closed", with the offline message or no message at all.
            State = e.Code == "register_in_use" ? "busy" : "closed";
            Error = e.Code == "register_in_use" ? L.T("home.register.inuse.body")
                : e.Offline ? L.T("cash.offline") : "";
        }
        // The list is cleared on every load and filled again only when a session is open. If that
        // fetch fails, the list is left empty with no error shown.
        Moves.Clear();
        if (IsOpen)
        {
            try
            {
                foreach (var move in Json.List(await api.Get("/register/cash?" + Query), "movements"))
                    Moves.Add(new MoveRow(Json.Str(move, "kind"),
                        Fmt.Money(Json.Long(move, "amount")),
                        Json.Str(move, "note"), Json.Str(move, "user_name"),
                        Fmt.Stamp(Json.Str(move, "created_at"))));
            }
            catch (ApiException) { }
        }
        // HasMoves is not tied to collection changes, so it is raised by hand after the list is
        // rebuilt.
        OnPropertyChanged(nameof(HasMoves));
    }

    [RelayCommand]
    private void StartMove(string value)
    {
        // The command parameter becomes Kind. SaveMove treats "in", "out" and "petty" in their own
        // ways.
        Kind = value;
        Amount = "";
        Note = "";
        Error = "";
        OnPropertyChanged(nameof(MoveTitle));
    }

    [RelayCommand]
    private void Cancel()
    {
        // Closes both the movement form and the close form.
        Kind = "";
        Closing = false;
        Error = "";
    }

    [RelayCommand]
    private async Task SaveMove()
    {
        long minor;
        try
        {
            minor = Services.Settings.ParseMinor(Amount);
        }
        catch (FormatException)
        {
            Error = L.T("pos.err.amount");
            return;
        }
        // The amount must be positive, and a note is required for every kind except "in". For
        // example, kind "out" with amount 5.00 and an empty note gives cash.note.required.
        if (minor <= 0 || (Kind != "in" && Note.Trim().Length == 0))
        {
            Error = L.T(minor <= 0 ? "pos.err.amount" : "cash.note.required");
            return;
        }
        Busy = true;
        try
        {
            var binding = Services.Session.Binding;
            await api.Post("/register/cash", new JsonObject
            {
                ["store_id"] = binding.StoreId,
                ["register_code"] = binding.TerminalCode,
                ["session_id"] = sessionId,
                ["kind"] = Kind,
                ["amount"] = minor,
                ["note"] = Note.Trim(),
                ["client_ref"] = Guid.NewGuid().ToString("N"),
            });
            // The drawer opens only after the server has accepted a removal or petty-cash
            // movement.
            if (Kind == "out" || Kind == "petty")
                Services.Devices.Drawer();
            // The toast reads MoveTitle before Kind is cleared on the next line, because MoveTitle
            // depends on Kind.
            Services.Toasts.Success(L.T("cash.saved"), MoveTitle + " · " + Fmt.Money(minor));
            Kind = "";
            await Load();
        }
        catch (ApiException e)
        {
            Error = e.Message;
        }
        Busy = false;
    }

    [RelayCommand]
    private async Task Report(string value)
    {
        Error = "";
        try
        {
            // The report kind is put into the URL as it is. CloseRegister passes "z".
            var data = await api.Get("/register/report?kind=" + value + "&" + Query);
            Build(data);
        }
        catch (ApiException e)
        {
            // "no_session" gets a localized message. Any other error shows the server message.
            Error = e.Code == "no_session" ? L.T("cash.report.none") : e.Message;
        }
    }

    /// <summary>
    /// Turns a report response into ordered rows. The third ReportRow argument marks a row as bold,
    /// and the fourth marks a divider row between sections.
    /// </summary>
    private void Build(JsonObject r)
    {
        string kind = L.T("cash.report.title." + Json.Str(r, "kind"));
        var current = Json.Obj(r, "session");
        var money = Json.Obj(r, "cash");
        var sales = Json.Obj(r, "sales");
        var rows = new List<ReportRow>
        {
            new(L.T("receipt.cashier"), Json.Str(current, "cashier_name")),
            new(L.T("cash.opened"), Fmt.Stamp(Json.Str(current, "opened_at"))),
        };
        // The close time is shown only when the session has one.
        if (Json.Str(current, "closed_at").Length > 0)
            rows.Add(new ReportRow(L.T("cash.closed"), Fmt.Stamp(Json.Str(current, "closed_at"))));
        rows.Add(new ReportRow("", "", false, true));
        rows.Add(new ReportRow(L.T("cash.sales.count"), Json.Long(sales, "count").ToString(Fmt.Culture)));
        rows.Add(new ReportRow(L.T("pos.subtotal"), Fmt.Money(Json.Long(sales, "subtotal"))));
        rows.Add(new ReportRow(L.T("pos.discount"), Fmt.Money(Json.Long(sales, "discount"))));
        rows.Add(new ReportRow(L.T("pos.tax"), Fmt.Money(Json.Long(sales, "tax"))));
        if (Json.Long(sales, "service_charge") != 0)
            rows.Add(new ReportRow(L.T("pos.service"), Fmt.Money(Json.Long(sales, "service_charge"))));
        // Service charge and rounding are listed only when they are not zero. Rounding keeps its
        // sign in front, so -35 becomes "-" followed by the formatted 35.
        if (Json.Long(sales, "rounding_adjustment") != 0)
            rows.Add(new ReportRow(L.T("pos.rounding"),
                (Json.Long(sales, "rounding_adjustment") < 0 ? "-" : "")
                + Fmt.Money(Math.Abs(Json.Long(sales, "rounding_adjustment")))));
        rows.Add(new ReportRow(L.T("pos.total"), Fmt.Money(Json.Long(sales, "total")), true));
        rows.Add(new ReportRow("", "", false, true));
        foreach (var pay in Json.List(r, "payments"))
            rows.Add(new ReportRow(L.T("pay." + Json.Str(pay, "method"))
                + " (" + Json.Long(pay, "count") + ")", Fmt.Money(Json.Long(pay, "amount"))));
        var refunds = Json.Obj(r, "refunds");
        var voids = Json.Obj(r, "voids");
        rows.Add(new ReportRow(L.T("cash.refunds") + " (" + Json.Long(refunds, "count") + ")",
            Fmt.Money(Json.Long(refunds, "total"))));
        rows.Add(new ReportRow(L.T("cash.voids") + " (" + Json.Long(voids, "count") + ")",
            Fmt.Money(Json.Long(voids, "total"))));
        rows.Add(new ReportRow("", "", false, true));
        rows.Add(new ReportRow(L.T("home.register.opening"),
            Fmt.Money(Json.Long(r, "opening_balance"))));
        rows.Add(new ReportRow(L.T("cash.tendered"), Fmt.Money(Json.Long(money, "tendered"))));
        // Change, removals and petty cash are shown with a leading minus because they reduce the
        // expected cash.
        rows.Add(new ReportRow(L.T("cash.change"), "-" + Fmt.Money(Json.Long(money, "change"))));
        rows.Add(new ReportRow(L.T("cash.settled"), Fmt.Money(Json.Long(money, "settled"))));
        rows.Add(new ReportRow(L.T("cash.kind.in"), Fmt.Money(Json.Long(money, "added"))));
        rows.Add(new ReportRow(L.T("cash.kind.out"), "-" + Fmt.Money(Json.Long(money, "removed"))));
        rows.Add(new ReportRow(L.T("cash.kind.petty"), "-" + Fmt.Money(Json.Long(money, "petty"))));
        rows.Add(new ReportRow(L.T("home.register.expected"),
            Fmt.Money(Json.Long(money, "expected")), true));
        // The counted and difference lines appear only when the cash object has a non-null
        // "counted" value.
        if (money["counted"] != null)
        {
            rows.Add(new ReportRow(L.T("cash.counted"), Fmt.Money(Json.Long(money, "counted")), true));
            rows.Add(new ReportRow(L.T("cash.difference"), Fmt.Money(Json.Long(money, "difference")), true));
        }
        // Keeps the rows for printing and rebuilds Paper from them for display.
        report = rows;
        reportTitle = kind;
        Paper.Clear();
        foreach (var row in rows)
            Paper.Add(new PaperRow(row.Left, row.Right, row.Bold, row.Rule));
        // A non-empty PaperTitle makes HasPaper true, which shows the report view.
        PaperTitle = kind + " · " + Json.Str(current, "register_code");
    }

    [RelayCommand]
    private async Task PrintReport()
    {
        // With no report built, nothing prints and no toast appears. The subtitle adds the current
        // time.
        bool ok = report.Count > 0 && await Services.Devices.Report(
            reportTitle, PaperTitle + " · " + Fmt.Full(Fmt.Now), report);
        if (ok) Services.Toasts.Success(L.T("sales.printed"));
    }

    [RelayCommand]
    private void ClosePaper()
    {
        // Only hides the view. The stored report stays in place.
        PaperTitle = "";
    }

    [RelayCommand]
    private void StartClose()
    {
        Closing = true;
        Counted = "";
        Note = "";
        Error = "";
    }

    [RelayCommand]
    private async Task CloseRegister()
    {
        long minor;
        try
        {
            minor = Services.Settings.ParseMinor(Counted);
        }
        catch (FormatException)
        {
            Error = L.T("pos.err.amount");
            return;
        }
        Busy = true;
        try
        {
            var binding = Services.Session.Binding;
            // The local database is opened for the queue check and disposed before the close
            // request is sent.
            using (var db = LocalDb.Open(binding))
            {
                // Empty the register queue first: refuse to close while a sale
                // is still unconfirmed.
                if (db.Pending > 0)
                    await new Outbox(api, db).Drain();
                // Counts what is still pending plus what has failed after the drain. For example,
                // 1 still pending and 2 failed block the close with a count of 3.
                int left = db.Pending + db.Failed;
                if (left > 0)
                {
                    Error = L.T("cash.close.queue", left);
                    // Busy is reset here because this return skips the reset at the end.
                    Busy = false;
                    return;
                }
            }
            await api.Post("/register/close", new JsonObject
            {
                ["store_id"] = binding.StoreId,
                ["register_code"] = binding.TerminalCode,
                ["session_id"] = sessionId,
                ["counted"] = minor,
                ["note"] = Note.Trim(),
                ["terminal_token"] = binding.Token,
            });
            Closing = false;
            Services.Toasts.Success(L.T("cash.closed.done"));
            // After closing, the screen reloads, then fetches the "z" report, then prints it.
            // PrintReport uses the rows that Report just built.
            await Load();
            await Report("z");
            await PrintReport();
        }
        catch (ApiException e)
        {
            Error = e.Friendly;
        }
        Busy = false;
    }

    [RelayCommand]
    private async Task OpenRegister()
    {
        long opening;
        try
        {
            // A blank opening amount opens the register with zero.
            opening = OpenAmount.Trim().Length == 0
                ? 0 : Services.Settings.ParseMinor(OpenAmount);
        }
        catch (FormatException)
        {
            Error = L.T("pos.err.amount");
            return;
        }
        Busy = true;
        try
        {
            var binding = Services.Session.Binding;
            await api.Post("/register/open", new JsonObject
            {
                ["register_code"] = binding.TerminalCode,
                ["store_id"] = binding.StoreId,
                ["opening_balance"] = opening,
                ["terminal_token"] = binding.Token,
            });
            Services.Toasts.Success(L.T("cash.opened.done"));
            OpenAmount = "";
            await Load();
        }
        catch (ApiException e)
        {
            Error = e.Friendly;
        }
        Busy = false;
    }
}
