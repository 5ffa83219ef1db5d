/*
 * Holds the tuning constants and pure value types behind the choice rolls: how a percent is drawn,
 * how picks add up, and how snapshots are laid out as bytes. RollDistribution builds a fixed table
 * of integer weights when the type loads, summing exactly to WeightTotal, and maps a random ticket
 * to a percent from 5 to 50. FrozenOffer holds one set of candidates that its owner can consume
 * once. RunAttributeLedger adds the consumed roll into that owner's AttributePool.
 * GrowthSnapshotData encodes the pools plus any unconsumed offer into a versioned binary payload
 * and validates that payload on decode.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace ThreeChoiceChests
{
    public static class SliceTuning
    {
        public const float GrowthPerLevel = .01f;
        /// <summary>
        /// Measured out of TypeWeightTotal. Next draws a separate value below one million and picks
        /// AD when it falls below this, so AD and AP are equally likely.
        /// </summary>
        public const int ADTypeWeight = 500000;                  // 50%
        public const int TypeWeightTotal = 1000000;              // 100%
        /// <summary>
        /// Percent bands: 5..15 is low, 16..35 is the plateau, 36..50 is high; LowEnd belongs to
        /// the low band.
        /// </summary>
        public const int RollMin = 5, LowEnd = 15, PlateauEnd = 35, RollMax = 50;
        /// <summary>
        /// The three band weights add up to this total, which is also the ticket range used by
        /// FromTicket.
        /// </summary>
        public const int WeightTotal = 1000000000;              // 100.0000000%
        public const int LowWeight = 200000000;                 // 20.0000000%
        public const int PlateauWeight = 700000000;             // 70.0000000%
        public const int HighWeight = 100000000;                // 10.0000000%
        /// <summary>
        /// Exponent rate per percent in the low band; weight rises toward 15.
        /// </summary>
        public const double LowDecay = .1212;
        /// <summary>
        /// Exponent rate in the high band; weight falls from 36 toward 50.
        /// </summary>
        public const double HighDecay = .2977;
        public const float ExitProtectionSeconds = .85f, ProtectionLeaseSeconds = .35f;
        public const float SnapshotInterval = 2f;
        public const string ADColor = "#F2A65A", APColor = "#66B5F5";
        public static readonly SkillCoefficients Primary = new SkillCoefficients(.5f, .5f, 0f);
        public static readonly SkillCoefficients PhaseRound = new SkillCoefficients(1, 1, 1);
        public static readonly SkillCoefficients BarrageTotal = new SkillCoefficients(2, 2, 2);
    }
    public readonly struct SkillCoefficients
    {
        public readonly float Base, AD, AP;
        public SkillCoefficients(float basis, float ad, float ap) { Base = basis; AD = ad; AP = ap; }
        /// <summary>
        /// Linear mix. Example: Primary with basis 10, ad 4 and ap 6 gives .5·10 + .5·4 + 0·6 = 7.
        /// </summary>
        public float Damage(float basis, float ad, float ap) => Base * basis + AD * ad + AP * ap;
        /// <summary>
        /// Splits the coefficients evenly across count parts; BarrageTotal divided by 4 gives .5
        /// each. A zero or negative count throws.
        /// </summary>
        public SkillCoefficients Divide(int count)
        {
            if (count <= 0) throw new ArgumentOutOfRangeException(nameof(count));
            return new SkillCoefficients(Base / count, AD / count, AP / count);
        }
    }
    public readonly struct AttributeRoll
    {
        public readonly bool IsAD;
        public readonly int Percent;
        public AttributeRoll(bool isAD, int percent)
        {
            // The constructor enforces 5..50, so every instance built through it is in range,
            // including rolls decoded from a snapshot.
            if (percent < SliceTuning.RollMin || percent > SliceTuning.RollMax)
                throw new ArgumentOutOfRangeException(nameof(percent));
            IsAD = isAD; Percent = percent;
        }
        /// <summary>
        /// Invariant culture keeps the digits the same in every locale; ToString below uses the
        /// current culture.
        /// </summary>
        public string RichText => "<color=" + (IsAD ? SliceTuning.ADColor : SliceTuning.APColor) + ">+" +
                                   Percent.ToString(CultureInfo.InvariantCulture) + "% " + (IsAD ? "AD" : "AP") + "</color>";
        public override string ToString() => "+" + Percent.ToString() + "% " + (IsAD ? "AD" : "AP");
    }
    public static class RollDistribution
    {
        /// <summary>
        /// Built once when the type is first used; index i holds the weight of percent i + RollMin.
        /// </summary>
        private static readonly int[] weights = BuildWeights();
        public static IReadOnlyList<int> Weights => Array.AsReadOnly(weights);
        private static int[] BuildWeights()
        {
            // 46 slots, one for each percent from 5 to 50.
            var output = new int[SliceTuning.RollMax - SliceTuning.RollMin + 1];
            Allocate(output, SliceTuning.RollMin, SliceTuning.LowEnd, SliceTuning.LowWeight,
                     v => Math.Exp(SliceTuning.LowDecay * (v - SliceTuning.LowEnd)));
            // The 20 plateau values share 700,000,000 evenly, 35,000,000 each; an uneven split
            // throws instead of rounding.
            int plateauCount = SliceTuning.PlateauEnd - SliceTuning.LowEnd;
            if (SliceTuning.PlateauWeight % plateauCount != 0)
                throw new InvalidOperationException("Nonintegral plateau weights.");
            for (int v = SliceTuning.LowEnd + 1; v <= SliceTuning.PlateauEnd; ++v)
                output[v - SliceTuning.RollMin] = SliceTuning.PlateauWeight / plateauCount;
            Allocate(output, SliceTuning.PlateauEnd + 1, SliceTuning.RollMax, SliceTuning.HighWeight,
                     v => Math.Exp(-SliceTuning.HighDecay * (v - SliceTuning.PlateauEnd - 1)));
            // The exact sum and all-positive check means every ticket maps to a percent and every
            // percent can occur.
            if (output.Sum() != SliceTuning.WeightTotal || output.Any(w => w <= 0))
                throw new InvalidOperationException("Invalid roll weight budget.");
            return output;
        }
        /// <summary>
        /// Splits budget across min..max in proportion to shape by largest remainders. Each value
        /// gets the floor of its share, then the values with the biggest fractional parts get one
        /// more each until the total equals budget; ties go to the lower value.
        /// </summary>
        private static void Allocate(int[] output, int min, int max, int budget, Func<int, double> shape)
        {
            double sum = Enumerable.Range(min, max - min + 1).Sum(shape);
            var extras = new List<KeyValuePair<int, double>>();
            int given = 0;
            for (int v = min; v <= max; ++v)
            {
                double share = shape(v) / sum * budget;
                int floor = (int)Math.Floor(share);
                output[v - SliceTuning.RollMin] = floor;
                given += floor;
                extras.Add(new KeyValuePair<int, double>(v, share - floor));
            }
            // budget - given is smaller than the number of values, because each floor drops less
            // than one.
            foreach (var extra in extras.OrderByDescending(p => p.Value).ThenBy(p => p.Key).Take(budget - given))
                output[extra.Key - SliceTuning.RollMin]++;
        }
        /// <summary>
        /// Walks the table, subtracting weights until the ticket falls inside one. Example: ticket
        /// 200,000,000 uses up the whole low band and lands on the first plateau slot, giving 16.
        /// </summary>
        public static int FromTicket(int ticket)
        {
            if (ticket < 0 || ticket >= SliceTuning.WeightTotal)
                throw new ArgumentOutOfRangeException(nameof(ticket));
            for (int i = 0; i < weights.Length; ++i)
            {
                if (ticket < weights[i]) return i + SliceTuning.RollMin;
                ticket -= weights[i];
            }
            // Not reached while the table sums to WeightTotal and the ticket is below it.
            throw new InvalidOperationException("Uncovered roll ticket.");
        }
        public static AttributeRoll Next(Random rng)
        {
            // Type and percent come from two separate draws.
            return new AttributeRoll(rng.Next(1000000) < SliceTuning.ADTypeWeight,
                                     FromTicket(rng.Next(SliceTuning.WeightTotal)));
        }
    }
    public readonly struct AttributePool
    {
        /// <summary>
        /// Whole percent points; ADPercent divides by 100, so 30 points reads as 0.3.
        /// </summary>
        public readonly int ADPoints, APPoints;
        public AttributePool(int ad, int ap) { ADPoints = ad; APPoints = ap; }
        public float ADPercent => ADPoints / 100f;
        public float APPercent => APPoints / 100f;
        /// <summary>
        /// Adds the roll to the matching side only; checked arithmetic throws OverflowException
        /// instead of wrapping.
        /// </summary>
        public AttributePool Add(AttributeRoll roll)
            => new AttributePool(checked(ADPoints + (roll.IsAD ? roll.Percent : 0)),
                                 checked(APPoints + (roll.IsAD ? 0 : roll.Percent)));
    }
    public sealed class FrozenOffer
    {
        public readonly ulong Id;
        public readonly uint Owner;
        private readonly AttributeRoll[] rolls;
        public int Count => rolls.Length;
        public bool Consumed { get; private set; }
        public FrozenOffer(ulong id, uint owner, AttributeRoll[] candidates)
        {
            // Copies candidates, so later changes to the caller's array do not alter the offer.
            Id = id; Owner = owner; rolls = (AttributeRoll[])candidates.Clone();
        }
        public AttributeRoll this[int index] => rolls[index];
        /// <summary>
        /// One-shot: the first valid call sets Consumed. Later calls, wrong owners and out-of-range
        /// indexes return false with a default roll.
        /// </summary>
        public bool TryConsume(uint owner, int index, out AttributeRoll roll)
        {
            roll = default;
            if (Consumed || owner != Owner || index < 0 || index >= Count) return false;
            Consumed = true; roll = rolls[index]; return true;
        }
    }
    public sealed class RunAttributeLedger
    {
        private readonly Dictionary<uint, AttributePool> pools = new Dictionary<uint, AttributePool>();
        public IReadOnlyDictionary<uint, AttributePool> Pools => pools;
        /// <summary>
        /// A master with no commits reads as zero AD and AP.
        /// </summary>
        public AttributePool Get(uint owner) => pools.TryGetValue(owner, out var p) ? p : default;
        public bool Commit(uint owner, FrozenOffer offer, int index, out AttributeRoll roll)
        {
            roll = default;
            // Pools change only after a successful consume, so a rejected pick leaves the totals
            // as they were.
            if (!offer.TryConsume(owner, index, out roll)) return false;
            pools[owner] = Get(owner).Add(roll); return true;
        }
        public void Replace(IEnumerable<KeyValuePair<uint, AttributePool>> snapshot)
        {
            // Clears, then copies; Add throws if the snapshot repeats a key.
            pools.Clear();
            foreach (var pair in snapshot) pools.Add(pair.Key, pair.Value);
        }
        public void Reset() => pools.Clear();
    }
    public sealed class GrowthSnapshotData
    {
        /// <summary>
        /// Decode rejects any payload whose first byte differs from this.
        /// </summary>
        public const byte ProtocolVersion = 1;
        public uint RunId, Revision;
        public Dictionary<uint, AttributePool> Pools = new Dictionary<uint, AttributePool>();
        public uint PickerId;
        public FrozenOffer Offer;
        public byte[] Encode()
        {
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream))
            {
                // Layout: version byte, run id, revision, pool count, then owner, AD and AP for
                // each pool. After that come the picker id and a present flag, and when the flag
                // is set, the offer id, owner, count, and each roll's type and percent.
                writer.Write(ProtocolVersion);
                writer.Write(RunId); writer.Write(Revision);
                writer.Write(Pools.Count);
                // Sorting by owner gives equal content the same bytes regardless of dictionary
                // order.
                foreach (var p in Pools.OrderBy(p => p.Key))
                { writer.Write(p.Key); writer.Write(p.Value.ADPoints); writer.Write(p.Value.APPoints); }
                writer.Write(PickerId);
                // A consumed or missing offer is written as a false flag only, so clients receive
                // no offer after a commit.
                writer.Write(Offer != null && !Offer.Consumed);
                if (Offer != null && !Offer.Consumed)
                {
                    writer.Write(Offer.Id); writer.Write(Offer.Owner); writer.Write(Offer.Count);
                    for (int i = 0; i < Offer.Count; ++i) { writer.Write(Offer[i].IsAD); writer.Write(Offer[i].Percent); }
                }
                return stream.ToArray();
            }
        }
        public static GrowthSnapshotData Decode(byte[] payload)
        {
            // Limits are checked as parsing goes: at most 16384 bytes, 1024 pools and one to three
            // candidates.
            if (payload == null || payload.Length > 16384) throw new InvalidDataException("Invalid growth payload size.");
            using (var stream = new MemoryStream(payload, false))
            using (var reader = new BinaryReader(stream))
            {
                if (reader.ReadByte() != ProtocolVersion) throw new InvalidDataException("Growth protocol version mismatch.");
                // A payload that ends early throws EndOfStreamException from the reader.
                var result = new GrowthSnapshotData { RunId = reader.ReadUInt32(), Revision = reader.ReadUInt32() };
                int count = reader.ReadInt32();
                if (count < 0 || count > 1024) throw new InvalidDataException("Invalid growth pool count.");
                for (int i = 0; i < count; ++i)
                {
                    uint owner = reader.ReadUInt32();
                    int ad = reader.ReadInt32(), ap = reader.ReadInt32();
                    // Negative totals are rejected here. An out-of-range roll percent throws
                    // ArgumentOutOfRangeException from the AttributeRoll constructor instead.
                    if (ad < 0 || ap < 0) throw new InvalidDataException("Negative growth snapshot.");
                    // Add throws if the payload repeats an owner.
                    result.Pools.Add(owner, new AttributePool(ad, ap));
                }
                result.PickerId = reader.ReadUInt32();
                if (reader.ReadBoolean())
                {
                    ulong id = reader.ReadUInt64(); uint owner = reader.ReadUInt32();
                    int offered = reader.ReadInt32();
                    if (offered < 1 || offered > 3) throw new InvalidDataException("Invalid candidate count.");
                    var rolls = new AttributeRoll[offered];
                    for (int i = 0; i < offered; ++i) rolls[i] = new AttributeRoll(reader.ReadBoolean(), reader.ReadInt32());
                    // Decoded offers start out unconsumed.
                    result.Offer = new FrozenOffer(id, owner, rolls);
                }
                // Any bytes after the last field cause the whole payload to be rejected.
                if (stream.Position != stream.Length) throw new InvalidDataException("Unexpected growth payload suffix.");
                return result;
            }
        }
    }
}
