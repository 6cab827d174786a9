using System.Data;

namespace TORRAVIO.Inventory;

/// <summary>A date-, day- and time-bound price list: the prices it holds for
/// the goods it names are the ones the till charges while it applies.
/// </summary>
public sealed class PriceList
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public DateTime? From { get; set; }
    public DateTime? To { get; set; }
    /// <summary>
    /// Position 0 is Monday; a string that is not exactly seven characters leaves no day named in
    /// When.
    /// </summary>
    public string Days { get; set; } = "1111111";   // Mon…Sun, '1' = applies
    public string TimeFrom { get; set; } = "";      // blank = any time of day
    public string TimeTo { get; set; } = "";
    public bool Active { get; set; } = true;
    public int Priority { get; set; }
    /// <summary>ItemID → price; only goods this list prices are listed.</summary>
    public Dictionary<int, decimal> Prices { get; set; } = [];

    public string When
    {
        get
        {
            // Either end of the date range may be open; with both missing the list is shown as
            // applying on every date.
            string dates = From == null && To == null ? "every date"
                : From != null && To != null ? $"{From:dd/MM/yyyy} - {To:dd/MM/yyyy}"
                : From != null ? $"from {From:dd/MM/yyyy}" : $"until {To:dd/MM/yyyy}";
            string days = Days == "1111111" ? ""
                : ", " + string.Join(" ", "Mon Tue Wed Thu Fri Sat Sun".Split(' ', StringSplitOptions.None)
                    .Where((_, i) => Days.Length == 7 && Days[i] == '1'));
            // Only TimeFrom decides whether a time is shown, so a blank TimeTo still prints as,
            // for example, ", 18:00-".
            string time = string.IsNullOrWhiteSpace(TimeFrom) ? "" : ", " + TimeFrom + "-" + TimeTo;
            return dates + days + time;
        }
    }
}
