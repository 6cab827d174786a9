/*
 * Maps a scenario name to the end-to-end scenario method that runs it and returns that method's
 * task unawaited, so the caller awaits the whole scenario. The name is matched without regard to
 * case. The qa30split entry sets the shared _qa30Only filter and then starts Qa30, so the filter
 * is already in place when Qa30 runs.
 */
using System.Threading.Tasks;

namespace TORRAVIO;

internal static partial class E2EScenarios
{
    /// <summary>
    /// Runs the scenario named on the command line (--e2e &lt;scenario&gt;); a name not in the list fails the run.
    /// </summary>
    internal static Task Run(string scenario)
    {
        // Lower-casing the name first lets "QA30Split" and "qa30split" reach the same case, so
        // every case label must be written in lower case.
        switch (scenario.ToLowerInvariant())
        {
            case "tour": return Tour();
            case "floor": return Floor();
            case "diag": return Diag();
            case "diag2": return Diag2();
            case "kot": return Kot();
            case "serve": return Serve();
            case "sale": return Sale();
            case "split": return Split();
            case "direct": return Direct();
            case "reports": return ReportsScenario();
            case "deletebill": return DeleteBill();
            case "inventory": return InventoryScenario();
            case "masters": return Masters();
            case "screens": return ScreensScenario();
            case "menushots": return MenuShots();
            case "mig30": return Mig30();
            case "upg30": return Upg30();
            case "plan": return OwnerPlan();
            case "qa": return QaPlan();
            case "qa26": return Qa26();
            case "qa28": return Qa28();
            case "qa28grace": return Qa28Grace();
            case "qa30": return Qa30();
            // Qa30 with the "split" filter: only the split checks after the settings plan.
            case "qa30split": _qa30Only = "split"; return Qa30();
            case "qa31": return Qa31();
            case "printers": return PrintersScenario();
            case "printersrestart": return PrintersRestart();
            case "goldentaxes": return GoldenTaxes();
            case "goldentables": return GoldenTables();
            case "goldencounter": return GoldenCounter();
            case "dashboard": return Dashboard();
            case "qsr": return Qsr();
            case "vat": return Vat();
            case "vatprobe": return VatProbe();
            case "backup": return BackupCycle();
            case "usb": return Usb();
            case "adminduringbilling": return AdminDuringBilling();
            case "roles": return RoleGatesAndRights();
            case "update": return UpdateScenarioAsync();
            case "multiterminal": return MultiTerminalScenarioAsync();
            // This throws synchronously, before any scenario task exists, so the caller sees an
            // unknown name at the call itself rather than when it awaits.
            default: throw new ArgumentException("There is no E2E scenario named '" + scenario + "'.");
        }
    }
}
