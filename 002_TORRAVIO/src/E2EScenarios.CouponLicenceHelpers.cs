using System;
using System.Net;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Net.Http;
using System.Threading.Tasks;
using System.Threading;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using TORRAVIO.Controls;
using TORRAVIO.Data;
using Restaurant.Contracts;

namespace TORRAVIO;

/// End-to-end screen scenarios: each drives one business flow
/// through the real windows and checks the database, payment, printing or
/// registry that actually results.
internal static partial class E2EScenarios
{
    /// <summary>Row counts across the return, refund, ledger and audit tables.</summary>
    internal static string TenantRowCounts()
    {
        return string.Join(",", new[] { "tblReturn", "tblReturnLine", "tblRefundPart", "tblRefund",
            "tblCustomerLedger", "tblLoyalty", "tblStockLedger", "tblAuditLog" }
            .Select(x => E2E.Num(E2E.Scalar("select count(*) from " + x)).ToString(CultureInfo.InvariantCulture)));
    }

    /// <summary>The last visible modifier picker, if any.</summary>
    internal static ModPickWindow? ShownModPick()
    {
        return System.Windows.Application.Current.Windows.OfType<ModPickWindow>().LastOrDefault(x => x.IsVisible);
    }

    /// <summary>
    /// Quotes are doubled so a table name containing an apostrophe still forms valid SQL; a null
    /// name looks up the empty name.
    /// </summary>
    internal static int TableId(string t) { return (int)E2E.Num(E2E.Scalar("select ID from tblTableName where TableName='" + (t ?? "").Replace("'", "''") + "'")); }

    /// <summary>Open dine-in orders on a table (TranType 1, TableStatus 0).</summary>
    internal static int OpenDineInOrders(string t)
    {
        // Depends on TableId, so a table that does not exist gives the count for TableIDNo 0.
        return (int)E2E.Num(E2E.Scalar($"select count(*) from tblTranMaster where TranType=1 and TableStatus=0 and TableIDNo={TableId(t)}"));
    }

    internal static string HourMinute(DateTime t) { return t.ToString("HH:mm"); }
    private sealed class PlanBill
    {
        public int Id;
        public decimal Total;
        public string No = "", Pay = "";
    }

    /// <summary>Places, bills and collects a sale with a coupon applied through the table bill,
    /// returning the new bill's ID and the coupon result.</summary>
    internal static async Task<(string no, int bill, string coupon)> SaleWithCoupon(string table, (string item, string portion, int qty)[] items, string code, bool tryFirstSmall)
    {
        await Kot(table, items);
        var s = await TableBill(table);
        var applied = "";
        await E2E.Do("SALE: coupon " + code, () => applied = s.ApplyCoupon(code));
        await E2E.Click(s, "btnCash");
        var bill = (int)E2E.Num(E2E.Scalar("select max(ID) from tblTranMaster"));
        await E2E.Click(s, "btnSave");
        await E2E.CloseAll();
        // The bill ID is read after Cash but before Save, so the returned ID is the first TranType
        // 3 row saved after it; zero comes back if none was written, and the bill number is always
        // empty.
        return ("", (int)E2E.Num(E2E.Scalar($"select max(ID) from tblTranMaster where TranType=3 and ID>{bill}")), applied);
    }

    internal static int EnsureTax(string name)
    {
        var safe = (name ?? "").Replace("'", "''");
        // Creates the tax only when no row has this name, so repeated calls reuse one row; the new
        // row starts with Status 1.
        if (E2E.Num(E2E.Scalar("select count(*) from tblGSTTax where TaxName='" + safe + "'")) == 0)
            Exec($"insert into tblGSTTax (TaxName, TaxCode, Status) values ('{safe}', '{safe}', 1)");
        return (int)E2E.Num(E2E.Scalar("select ID from tblGSTTax where TaxName='" + safe + "'"));
    }

    /// <summary>A snapshot of the billing table row counts.</summary>
    internal static string BillingSnapshot()
    {
        return E2E.Num(E2E.Scalar(CountBills)) + "|" + E2E.Num(E2E.Scalar("select count(*) from tblTranDetail")) + "|" +
               E2E.Num(E2E.Scalar("select count(*) from tblBillPayment")) + "|" +
               E2E.Num(E2E.Scalar("select count(*) from tblStockLedger")) + "|" +
               E2E.Num(E2E.Scalar("select count(*) from tblTranMasterp"));
    }

    /// <summary>Sets a tax active or inactive on the tax screen, picked from its search grid.</summary>
    internal static async Task SetTaxActive(string tax, bool active)
    {
        var f = await E2E.Open<frmTax>();
        await E2E.Click(f, "btnEdit");
        var g = E2E.C<DataGridView>(f, "dgvSearchTax");
        // The row is found by the "Tax Name" column before clicking, so the grid's order does not
        // matter.
        await E2E.GridClick(f, "dgvSearchTax", 1, FindRow(g, "Tax Name", tax), true);
        await E2E.Do("frmTax: " + tax + " active " + active, () => E2E.C<CheckBox>(f, "chkActive").IsChecked = active);
        await E2E.Click(f, "btnSave");
        await E2E.CloseAll();
    }

    internal static string GrandTotal(string text)
    {
        // Commas are removed so "1,234.50" becomes "1234.50"; when there is no GRAND TOTAL line
        // the result is empty.
        return Regex.Match(text, @"GRAND TOTAL\s*Rs\.\s*([0-9.,]+)").Groups[1].Value.Replace(",", "");
    }

    /// <summary>
    /// Carriage returns become spaces and line feeds become " | ", so "a\r\nb" reads "a  | b".
    /// </summary>
    internal static string OneLine(string text) { return text.Replace("\r", " ").Replace("\n", " | "); }

    /// <summary>The licence status as the data gateway reports it.</summary>
    internal static LicenceStatus CurrentLicence()
    {
        return GatewayClient.Call(g => g.GetLicenceStatus());
    }

    /// <summary>Issues a licence key with the tool set in RK_LICGEN; empty when it prints none.</summary>
    internal static string IssueLicenceKey(string code, int pcs)
    {
        var start = new ProcessStartInfo(Setting("RK_LICGEN", ""),
            $"issue \"{Setting("RK_TEST_KEYS", "")}\" --code {code} --name \"E2E Test Restaurant\" --pcs {pcs}")
        {
            RedirectStandardOutput = true, UseShellExecute = false, CreateNoWindow = true
        };
        using var p = Process.Start(start)!;
        // Output is read to the end before waiting for exit, so a full output pipe cannot stall
        // the tool.
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        // Only the first trimmed line starting with "BSDR1." counts as the key; any other output
        // gives an empty string.
        return output.Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.StartsWith("BSDR1.")) ?? "";
    }

    /// <summary>Inserts a bill row directly, reporting any database error.</summary>
    internal static bool InsertRawBill(string no, out string error)
    {
        error = "";
        try
        {
            var c = new OleDbConnection("e2e");
            c.Open();
            // The date is written as #MM/dd/yyyy# with the invariant culture, so the literal does
            // not depend on the machine's regional settings.
            new OleDbCommand("insert into tblTranMaster (BillNo, BillDate, GrandTotal, TranType, PaymentMode) values ('"
                + (no ?? "").Replace("'", "''") + "', #" + DateTime.Today.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture) + "#, 10, 2, 'CASH')", c).ExecuteNonQuery();
            c.Close();
            return true;
        }
        catch (Exception exc) { error = exc.Message; return false; }
    }

    /// <summary>An HttpMessageHandler that records every request and answers with a fixed status.</summary>
    private sealed class FakeProvider : HttpMessageHandler
    {
        public readonly List<(string Url, string Auth, string Body)> Requests = new();
        public HttpStatusCode Answer = HttpStatusCode.OK;

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // A request with no body is recorded with an empty body.
            var body = request.Content == null ? "" : await request.Content.ReadAsStringAsync();
            // The lock keeps concurrent requests from corrupting the list.
            lock (Requests) Requests.Add((request.RequestUri!.ToString(), request.Headers.Authorization?.ToString() ?? "", body));
            // Every request gets the same status, set through Answer before the call.
            return new HttpResponseMessage(Answer) { ReasonPhrase = Answer.ToString() };
        }
    }
}
