/*
 * Builds a kitchen order ticket from a tblTranMaster row and renders it for printing. For or From
 * fills the header: order number, table, waiter, customer and take-away flag, plus company details
 * from tblCompanyInfo. ForStation then copies that ticket once per kitchen slip, giving each copy
 * its own lines and slip number. Each copy is drawn either as a report document (Graphic) or as
 * ESC/POS text for a receipt printer (Text). In both, a line with zero quantity is a free-text
 * note rather than an item.
 */
using System.Data;
using TORRAVIO.Inventory;

namespace TORRAVIO.Printing;

/// <summary>A kitchen order ticket for one kitchen (or one printer) - what the kitchen needs to cook it, and nothing about prices.</summary>
public sealed class KotTicket
{
    public int TranId;
    public string KotNo = "";
    public string Title = "KOT";
    public bool TakeAway;
    public string Table = "", Waiter = "", Customer = "", Station = "";
    public DateTime When = DateTime.Now;
    public int Part = 1, Parts = 1;
    public List<(string Item, decimal Qty)> Lines = [];
    public bool Reprint;

    public string Company = "";
    public string Address = "";
    public string Phone = "";

    /// <summary>
    /// Looks up the master row by ID and passes it to From; an unknown ID throws InventoryException
    /// instead of returning an empty ticket.
    /// </summary>
    public static KotTicket For(int tranId, string title)
    {
        DataTable m = Db.Read("SELECT * FROM tblTranMaster WHERE ID=?", tranId);
        if (m.Rows.Count == 0) throw new InventoryException("The KOT does not exist.");
        return From(m.Rows[0], title);
    }

    public static KotTicket From(DataRow m, string title)
    {
        int tranId = Db.Int(m["ID"]);
        var k = new KotTicket
        {
            TranId = tranId, Title = title,
            KotNo = Db.Str(m["BillNo"]),
        };
        // TakeAway and customer_name are read only when the row's table has those columns, so a
        // row without them gives a table-service ticket with no customer.
        k.TakeAway = m.Table.Columns.Contains("TakeAway") && Db.Int(m["TakeAway"]) == 1;
        k.Table = Db.Str(Db.ReadScalar("SELECT TOP 1 TableName FROM tblTableName WHERE ID=?", Db.Int(m["TableIDNo"])));
        k.Waiter = Db.Str(Db.ReadScalar("SELECT TOP 1 WaiterName FROM tblWaiter WHERE ID=?", Db.Int(m["WaiterID"])));
        k.Customer = m.Table.Columns.Contains("customer_name") ? Db.Str(m["customer_name"]) : "";

        // The header comes from the first company row; with no row, Company, Address and Phone
        // stay empty.
        DataTable c = Db.Read("SELECT TOP 1 CompanyName, Address, PhoneNo FROM tblCompanyInfo");
        if (c.Rows.Count > 0)
        {
            k.Company = Db.Str(c.Rows[0]["CompanyName"]);
            k.Address = Db.Str(c.Rows[0]["Address"]);
            k.Phone = Db.Str(c.Rows[0]["PhoneNo"]);
        }
        return k;
    }

    /// <summary>A copy of the ticket that lists only what this kitchen cooks, and is one of several when that is too much for one printer.</summary>
    public KotTicket ForStation(string station, int part, int parts, IEnumerable<(string, decimal)> lines)
    {
        // The clone copies every field of this ticket, but Lines gets a new list, so each
        // station's slip holds only its own lines and this ticket is left unchanged.
        var k = (KotTicket)MemberwiseClone();
        k.Station = station; k.Part = part; k.Parts = parts; k.Lines = [.. lines];
        return k;
    }

    private string Where => TakeAway ? "TAKE-AWAY" + (Customer != "" ? " " + Customer : "") : Table != "" ? "Table: " + Table : "COUNTER";
    /// <summary>
    /// With station "Grill" at part 2 of 3 this gives "Grill - slip 2 of 3"; with one part it is
    /// just "Grill", and with no station it is empty, so Graphic and Text leave it out.
    /// </summary>
    private string Footer => Parts > 1 ? $"{Station} - slip {Part} of {Parts}" : Station;

    public TORRAVIO.Reporting.ReportDocument Graphic(double width)
    {
        var doc = new TORRAVIO.Reporting.CrySale { Width = width };
        var o = doc.ReportDefinition.ReportObjects;
        o["txtCompanyName"].Text = Company;
        o["txtAddress"].Text = Address;
        o["txtNumber"].Text = Phone;
        o["Text1"].Text = Title + (Reprint ? " - REPRINT" : "") + (Footer != "" ? " (" + Footer + ")" : "");
        o["txtBillNo"].Text = KotNo;
        o["txtwaiterName"].Text = Waiter;
        o["txttableNo"].Text = TakeAway ? "Order Type" : "Table No";
        o["txtWaiter"].Text = "Waiter";
        // Makes the same choice as Where, but without a "Table:" prefix, because the label field
        // already shows it.
        o["txttablename"].Text = TakeAway ? "TAKE-AWAY" + (Customer != "" ? " " + Customer : "") : Table == "" ? "COUNTER" : Table;

        var t = new DataTable();
        t.Columns.Add("Description"); t.Columns.Add("Qty", typeof(decimal));
        foreach (var (item, qty) in Lines)
            t.Rows.Add(item, qty == 0 ? (object)DBNull.Value : qty);
        doc.SetDataSource(t);
        return doc;
    }

    public EscPos Text(int columns)
    {
        var p = new EscPos(columns)
            .Center(true).Bold(true).Size(17).Line(Title).Size(0).Bold(false);
        if (Reprint) p.Line("*** REPRINT ***");
        p.Center(false)
         .LR("KOT: " + KotNo, When.ToString("dd/MM HH:mm", System.Globalization.CultureInfo.InvariantCulture))
         .LR(Where, Waiter != "" ? "Waiter: " + Waiter : "")
         .Rule();

        p.Size(1);                                          // quantities big enough to be seen across the pass
        // Item names are cut to columns/2-4 characters so the "x" quantity fits on the same line:
        // at 48 columns, a name keeps its first 20 characters.
        foreach (var (item, qty) in Lines)
        {
            if (qty == 0) p.Size(0).Line(item).Size(1);     // a note for somebody: plain, no quantity
            else p.LR(item.Length > columns / 2 - 4 ? item[..(columns / 2 - 4)] : item, "x" + EscPos.Qty(qty));
        }
        p.Size(0);

        p.Rule();
        if (Footer != "") p.Center(true).Line(Footer).Center(false);
        return p.Feed(3).Cut();
    }
}
