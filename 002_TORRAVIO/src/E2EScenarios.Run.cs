using System.Reflection;
using System.Threading.Tasks;

namespace TORRAVIO;

internal static partial class E2EScenarios
{
    /// <summary>The scenarios a run can name (--e2e &lt;scenario&gt;) and the method each one runs.</summary>
    private static readonly Dictionary<string, string> Scenarios = new(StringComparer.OrdinalIgnoreCase)
    {
        ["tour"] = "Tour", ["floor"] = "Floor", ["diag"] = "Diag", ["diag2"] = "Diag2",
        ["kot"] = "Kot", ["serve"] = "Serve", ["sale"] = "Sale", ["split"] = "Split", ["direct"] = "Direct",
        ["reports"] = "ReportsScenario", ["deletebill"] = "DeleteBill", ["inventory"] = "InventoryScenario",
        ["masters"] = "Masters", ["screens"] = "ScreensScenario", ["menushots"] = "MenuShots",
        ["mig30"] = "Mig30", ["upg30"] = "Upg30", ["plan"] = "OwnerPlan", ["qa"] = "QaPlan",
        ["qa26"] = "Qa26", ["qa28"] = "Qa28", ["qa28grace"] = "Qa28Grace", ["qa30"] = "Qa30",
        ["qa31"] = "Qa31", ["printers"] = "PrintersScenario", ["printersrestart"] = "PrintersRestart",
        ["goldentaxes"] = "GoldenTaxes", ["goldentables"] = "GoldenTables", ["goldencounter"] = "GoldenCounter",
        ["dashboard"] = "Dashboard", ["qsr"] = "Qsr", ["vat"] = "Vat", ["vatprobe"] = "VatProbe",
        ["backup"] = "BackupCycle", ["usb"] = "Usb", ["adminduringbilling"] = "AdminDuringBilling",
        ["roles"] = "RoleGatesAndRights", ["update"] = "UpdateScenarioAsync", ["multiterminal"] = "MultiTerminalScenarioAsync",
    };

    /// <summary>
    /// Runs the scenario named on the command line; a name not in the list fails the run.
    /// </summary>
    internal static Task Run(string scenario)
    {
        if (!Scenarios.TryGetValue(scenario, out string name))
            throw new ArgumentException("There is no E2E scenario named '" + scenario + "'.");
        MethodInfo m = typeof(E2EScenarios).GetMethod(name, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes)
            ?? throw new ArgumentException("The E2E scenario '" + scenario + "' is not in this build.");
        return (Task)m.Invoke(null, null);
    }
}
