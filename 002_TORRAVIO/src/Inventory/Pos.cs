/*
 * Data shapes for item modifiers at the point of sale: a group holds options with their add-on
 * item and price, a minimum and a maximum count, and ModPick records one chosen option together
 * with its group.
 */
using System.Collections.Generic;
namespace TORRAVIO.Inventory
{
    public sealed record ModPick(int GroupId, int OptionId, string Name,
                                 int AddonItemId, decimal Price);
    // ------------------------------------------------------------------ Groups
    public sealed class ModOption
    {
        public int Id { get; set; }
        public string Name { get; set; } = "";
        public int AddonItemId { get; set; }
        public string AddonItemName { get; set; } = "";
        public decimal Price { get; set; }
        public bool IsDefault { get; set; }
    }

    public sealed class ModGroup
    {
        public int Id { get; set; }
        public string Name { get; set; } = "";
        public int Min { get; set; }
        public int Max { get; set; } = 1;
        public bool Active { get; set; } = true;
        public List<ModOption> Options { get; set; } = new List<ModOption>();

        /// <summary>
        /// A group is required whenever at least one option must be picked.
        /// </summary>
        public bool Required { get { return Min > 0; } }
        /// <summary>
        /// Describes the selection limit: Min 1 and Max 1 gives "choose 1", Min 0 and Max 3 gives
        /// "up to 3", Min 1 and Max 3 gives "1 to 3".
        /// </summary>
        public string Rule
        {
            get
            {
                if (Min == Max) return "choose " + Min;
                if (Min == 0) return "up to " + Max;
                return Min + " to " + Max;
            }
        }
    }
}
