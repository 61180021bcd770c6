/*
 * A three-part value (a counter, a tick value and a random number) that is compared by value and
 * written as "Id1.Id2.Id3". CreateNew starts the counter at 1. Next raises it by one, keeps the
 * tick value from going backwards and draws a new random part. Parse reads back the text that
 * Format writes.
 */
using System;
using Newtonsoft.Json;

namespace ManicTime.Storage
{
    public class RandomSequence : IEquatable<RandomSequence>
    {
        [JsonConstructor]
        public RandomSequence(long id1, long id2, int id3)
        {
            Id1 = id1;
            Id2 = id2;
            Id3 = id3;
        }

        public long Id1 { get; }

        public long Id2 { get; }

        public int Id3 { get; }

        [JsonIgnore]
        public long Sequence => Id1;

        public static RandomSequence CreateNew()
        {
            // For example, CreateNew gives "1.<ticks>.<random>", and Next then gives
            // "2.<ticks>.<random>".
            return new RandomSequence(1, DateTime.Now.Ticks, Random.Shared.Next());
        }

        public RandomSequence Next()
        {
            // Math.Max keeps Id2 from decreasing when the clock moves back.
            return new RandomSequence(Id1 + 1, Math.Max(Id2, DateTime.Now.Ticks), Random.Shared.Next());
        }

        public static RandomSequence Parse(string value)
        {
            if (value == null)
            {
                return null;
            }

            // Parts beyond the third are ignored. Fewer than three parts, or a part that is not a
            // number, throws.
            var parts = value.Split('.');
            return new RandomSequence(long.Parse(parts[0]), long.Parse(parts[1]), int.Parse(parts[2]));
        }

        public string Format()
        {
            return $"{Id1}.{Id2}.{Id3}";
        }

        public override string ToString()
        {
            return Format();
        }

        public bool Equals(RandomSequence other)
        {
            return other is not null && Id1 == other.Id1 && Id2 == other.Id2 && Id3 == other.Id3;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as RandomSequence);
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(Id1, Id2, Id3);
        }

        public static bool operator ==(RandomSequence left, RandomSequence right)
        {
            // Two nulls are equal, and null is never equal to an instance.
            return left is null ? right is null : left.Equals(right);
        }

        public static bool operator !=(RandomSequence left, RandomSequence right)
        {
            return !(left == right);
        }
    }
}
