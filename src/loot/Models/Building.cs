/*
 * Defines building cards and their catalog. Each Building holds fixed card data plus live state
 * (construction, assigned team tokens, loss selection) and raises PropertyChanged when that live
 * state changes, so bound views refresh. While a building is under construction its required token
 * count comes from BuildSlots, and otherwise from AssignmentSlots. The per-slot views are rebuilt
 * from that count on every read. BuildingDataCollection keeps the catalog in three tier lists, and
 * its blueprint and starter methods hand out clones. BuildingTokenSlot is a read-only view of one
 * slot.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace loot.Models
{
    public enum BuildingType { Starter, Basic, Advanced }
    public class Building : System.ComponentModel.INotifyPropertyChanged
    {
        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

        public string Id { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public BuildingType Type { get; set; }
        public List<string> RequiredLootCards { get; set; } = [];
        public int Points { get; set; }
        public int BuildSlots { get; set; }
        public int AssignmentSlots { get; set; }
        /// <summary>
        /// Recomputed on each read as 0 to RequiredTeamTokens-1, and left out of JSON because it
        /// derives from other fields.
        /// </summary>
        [JsonIgnore] public IEnumerable<int> AssignmentSlotIndices => Enumerable.Range(0, RequiredTeamTokens);
        /// <summary>
        /// Creates one slot view per required token, and the first AssignedTeamTokens slots are
        /// marked assigned. Example: 3 required and 1 assigned gives slot 0 assigned and slots 1
        /// and 2 open.
        /// </summary>
        [JsonIgnore] public IEnumerable<BuildingTokenSlot> AssignmentSlotStates =>
            Enumerable.Range(0, RequiredTeamTokens).Select(slot => new BuildingTokenSlot(this, slot, slot < AssignedTeamTokens));
        public int FoodBonus { get; set; }
        public int DefenseBonus { get; set; }
        public int LootBonus { get; set; }
        public int TeamBonus { get; set; }
        public int LootStorageBonus { get; set; }
        public string? UpgradesTo { get; set; }
        public bool IsUpgrade { get; set; }
        public List<string> UpgradeSources { get; set; } = [];
        public string? PendingUpgradeSourceId { get; set; }
        public int ConstructedRound { get; set; }
        public string ImageFileName => $"building_{Id}.png";
        public int? SettlementSlotIndex { get; set; }
        private bool _isConstructed;
        /// <summary>
        /// Like the other setters here, it returns early on an unchanged value, so PropertyChanged
        /// fires only on real changes.
        /// </summary>
        public bool IsConstructed
        {
            get => _isConstructed;
            set { if (_isConstructed == value) return; _isConstructed = value; PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(IsConstructed))); }
        }
        private bool _isUnderConstruction;
        /// <summary>
        /// Flipping this switches RequiredTeamTokens between BuildSlots and AssignmentSlots. The
        /// setter therefore also announces every property derived from that count, and dropping one
        /// of these would leave bound slot displays stale.
        /// </summary>
        public bool IsUnderConstruction
        {
            get => _isUnderConstruction;
            set
            {
                if (_isUnderConstruction == value) return;
                _isUnderConstruction = value;
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(IsUnderConstruction)));
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(RequiredTeamTokens)));
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(AssignmentSlotIndices)));
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(AssignmentSlotStates)));
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(IsFullyAssigned)));
            }
        }

        private int _assignedTeamTokens;
        /// <summary>
        /// Also announces the slot states and the full-assignment flag because both read this
        /// count. RequiredTeamTokens does not depend on it, so it is not raised here.
        /// </summary>
        public int AssignedTeamTokens
        {
            get => _assignedTeamTokens;
            set
            {
                if (_assignedTeamTokens == value) return;
                _assignedTeamTokens = value;
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(AssignedTeamTokens)));
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(AssignmentSlotStates)));
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(IsFullyAssigned)));
            }
        }
        private bool _isSelectedForLoss;
        public bool IsSelectedForLoss
        {
            get => _isSelectedForLoss;
            set { if (_isSelectedForLoss == value) return; _isSelectedForLoss = value; PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(IsSelectedForLoss))); }
        }

        /// <summary>
        /// Copies the card data, each list into a new list, and the construction and token state,
        /// so a catalog entry can be handed out without sharing mutable lists. The new object has
        /// no subscribers yet, so its initializer setters notify no one.
        /// </summary>
        public Building Clone() => new()
        {
            Id = Id,
            Name = Name,
            Description = Description,
            Type = Type,
            RequiredLootCards = [.. RequiredLootCards],
            Points = Points,
            BuildSlots = BuildSlots,
            AssignmentSlots = AssignmentSlots,
            FoodBonus = FoodBonus,
            DefenseBonus = DefenseBonus,
            LootBonus = LootBonus,
            TeamBonus = TeamBonus,
            LootStorageBonus = LootStorageBonus,
            UpgradesTo = UpgradesTo,
            IsUpgrade = IsUpgrade,
            UpgradeSources = [.. UpgradeSources],
            PendingUpgradeSourceId = PendingUpgradeSourceId,
            IsConstructed = IsConstructed,
            ConstructedRound = ConstructedRound,
            IsUnderConstruction = IsUnderConstruction,
            SettlementSlotIndex = SettlementSlotIndex,
            AssignedTeamTokens = AssignedTeamTokens
        };
        /// <summary>
        /// Example: with BuildSlots 2 and AssignmentSlots 1, this is 2 while under construction and
        /// 1 afterwards.
        /// </summary>
        public int RequiredTeamTokens => IsUnderConstruction ? BuildSlots : AssignmentSlots;
        /// <summary>
        /// Uses &gt;= so over-assignment counts as full, and a requirement of zero is always full.
        /// </summary>
        public bool IsFullyAssigned => AssignedTeamTokens >= RequiredTeamTokens;
    }
    public class BuildingDataCollection
    {
        public List<Building> Starter { get; set; } = [];
        public List<Building> Basic { get; set; } = [];
        public List<Building> Advanced { get; set; } = [];
        /// <summary>
        /// Searches Starter, then Basic, then Advanced, and returns the first match or null. The
        /// result is the catalog object itself, so changing it changes the catalog.
        /// </summary>
        public Building? GetBuildingById(string id) => Starter.Concat(Basic).Concat(Advanced).FirstOrDefault(b => b.Id == id);
        /// <summary>
        /// Sorts by a random key per element and takes the first count. Asking for more than the
        /// list holds returns all of it in random order. A new Random is created on every call.
        /// </summary>
        public List<Building> GetRandomBasicBlueprints(int count) { var r = new System.Random(); return Basic.OrderBy(x => r.Next()).Take(count).Select(b => b.Clone()).ToList(); }
        public List<Building> GetRandomAdvancedBlueprints(int count) { var r = new System.Random(); return Advanced.OrderBy(x => r.Next()).Take(count).Select(b => b.Clone()).ToList(); }
        public List<Building> GetAllBuildings() { var all = new List<Building>(); all.AddRange(Starter); all.AddRange(Basic); all.AddRange(Advanced); return all; }
        public List<Building> GetStarterBuildings() => Starter.Select(b => b.Clone()).ToList();
    }
    public sealed class BuildingTokenSlot
    {
        /// <summary>
        /// ImageIndex cycles from 1 to 10: slot 0 gives 1, slot 9 gives 10, and slot 12 gives 3.
        /// </summary>
        public BuildingTokenSlot(Building building, int slotIndex, bool isAssigned){ Building = building; ImageIndex = slotIndex % 10 + 1; IsAssigned = isAssigned; }
        public Building Building { get; }
        public int ImageIndex { get; }
        public bool IsAssigned { get; }
    }
}
