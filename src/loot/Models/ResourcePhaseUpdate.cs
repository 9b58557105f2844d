/*
 * Plain data for the resource phase summary: each item names a player and a building and lists the
 * resources it produced with quantities.
 */
using System.Collections.Generic;

namespace loot.Models
{
    public class ResourcePhaseUpdateItem
    {
        public string PlayerId { get; set; } = string.Empty;
        public string BuildingImageSource { get; set; } = string.Empty;
        public string BuildingName { get; set; } = string.Empty;
        public List<ResourcePhaseGainItem> ResourceGains { get; set; } = [];
    }

    public class ResourcePhaseGainItem
    {
        public string ResourceIconSource { get; set; } = string.Empty;
        public int Quantity { get; set; }
    }
}
