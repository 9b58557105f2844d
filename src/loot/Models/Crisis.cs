/*
 * Describes a crisis card and derives how it is resolved. An attack strength above zero calls for
 * defense; otherwise a loot card loss means a storage resolution, and anything else is an effect
 * resolution, so exactly one of the three holds. It also maps the card id to an image file name.
 */
namespace loot.Models
{
    public class Crisis
    {
        public int Tier { get; set; } = 1;
        public string Id { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string DisplayTitle => $"Tier {Tier}: {Name}";
        public string Description { get; set; } = string.Empty;
        public int AttackStrength { get; set; }
        public int FoodLoss { get; set; }
        public int Quantity { get; set; } = 1;
        public bool HasLootCardLoss { get; set; }
        public int TeamTokenLoss { get; set; }
        public bool LoseBuilding { get; set; }
        public bool RequiresDefense => AttackStrength > 0;
        public bool IsStorageResolution => !RequiresDefense && HasLootCardLoss;
        public bool IsEffectResolution => !RequiresDefense && !HasLootCardLoss;
        public bool HasContestedStat => RequiresDefense || IsStorageResolution;
        public string ImageFileName
        {
            get
            {
                // Strips a tier prefix when the id starts with "t", is longer than three
                // characters and has '-' at index 2. Example: "t2-major-fire" becomes
                // "major-fire", giving crisis_fire.png, and an unlisted "t1-dust-storm" falls
                // through to crisis_dust_storm.png.
                var baseId = Id.StartsWith("t") && Id.Length > 3 && Id[2] == '-' ? Id[3..] : Id;
                return baseId switch
                {
                    "wild-animal-attack" => "crisis_wild_animals.png",
                    "thieves-in-the-night" => "crisis_thieves.png",
                    "severe-storm" => "crisis_storm.png",
                    "worker-rebellion" => "crisis_rebellion.png",
                    "marauder-attack" => "crisis_marauders.png",
                    "raider-ambush" => "crisis_raiders.png",
                    "major-fire" => "crisis_fire.png",
                    "wasteland-horde" => "crisis_marauders.png",
                    _ => $"crisis_{baseId.Replace('-', '_')}.png"
                };
            }
        }
    }
}
