using System.Windows.Documents;

namespace TORRAVIO.Reporting
{
    // The printed layouts the screens fill by name, each on one of the shared layouts.

    /// <summary>The kitchen order ticket; its title (KOT, KOT - ADDED, ...) is in Text1.</summary>
    public class CrySale : BillReport
    {
        public double Width { get; set; } = 290;
        public override double PageWidth => Width;
        public override string ReportTitle => "KOT";
        public override FlowDocument Render() => RenderBill(new BillOptions { Caption = T("Text1").Length > 0 ? T("Text1") : "KOT", ShowPoints = false });
    }

    /// <summary>A table bill.</summary>
    public class CryTable : BillReport
    {
        public override string ReportTitle => "Table bill";
        public override FlowDocument Render() => RenderBill(new BillOptions());
    }

    /// <summary>A table bill printed from the table sale screen.</summary>
    public class CryTableSale : BillReport
    {
        public override string ReportTitle => "Table bill";
        public override FlowDocument Render() => RenderBill(new BillOptions());
    }

    /// <summary>A take-away bill: the customer instead of the table and waiter.</summary>
    public class cryTakeAway : BillReport
    {
        public override string ReportTitle => "Take-away bill";
        public override FlowDocument Render() => RenderBill(new BillOptions { ShowCustomer = true, ShowTableAndWaiter = false });
    }

    /// <summary>A counter bill.</summary>
    public class CryDirectSale : BillReport
    {
        public override string ReportTitle => "Counter bill";
        public override FlowDocument Render() => RenderBill(new BillOptions { ShowTableAndWaiter = false });
    }

    /// <summary>A complimentary bill.</summary>
    public class CryComplementarySale : BillReport
    {
        public override string ReportTitle => "Complimentary";
        public override FlowDocument Render() => RenderBill(new BillOptions { Caption = "COMPLIMENTARY", ShowPoints = false });
    }

    /// <summary>The bill of a saved sale, printed again or for the first time; copy 0 is the original.</summary>
    public class DuplicateBill : BillReport
    {
        public int Copy { get; set; }
        public bool TableBill { get; set; }
        public double Width { get; set; } = 290;
        public override double PageWidth => Width;
        public override string ReportTitle => Copy > 0 ? "Duplicate bill" : "Bill";
        public override FlowDocument Render() => RenderBill(new BillOptions
        {
            SubCaption = Copy > 0 ? "DUPLICATE - COPY " + Copy : null,
            ShowCustomer = !TableBill,
            ShowTableAndWaiter = TableBill
        });
    }

    /// <summary>The tax block of a bill (its rows are read by the bill layouts).</summary>
    public class CrySubSaleTax : TaxSummaryReport
    {
        public override string ReportTitle => "Tax summary";
        public override FlowDocument Render() => RenderSummary();
    }

    /// <summary>The tax block of a table bill.</summary>
    public class CrySub : TaxSummaryReport
    {
        public override string ReportTitle => "Tax summary";
        public override FlowDocument Render() => RenderSummary();
    }

    /// <summary>The sale register: one line per bill with the count and the total.</summary>
    public class CrySaleRegister : RegisterReport
    {
        public override string ReportTitle => "Sale register";
        public override double PageWidth => 560;
        public override FlowDocument Render() => RenderRegister("Sale register", "Bill No", "Bill Date", "Amount", "Total Bills", "Total Amount");
    }

    /// <summary>The KOT register: one line per KOT.</summary>
    public class CryKOTRegister : RegisterReport
    {
        public override string ReportTitle => "KOT register";
        public override double PageWidth => 560;
        public override FlowDocument Render() => RenderRegister("KOT register", "KOT No", "Date", "Amount", "Total KOTs", "Total Amount");
    }
}
