/*
 * A change identifier that pairs an ordinal Sequence with a RandomValue, so two ids with the same
 * Sequence can still differ. Equality and hashing use both parts, while IsEqualOrGreaterThan
 * compares Sequence first. Values round-trip as "sequence,randomValue" text through Format and
 * Parse. Next advances the sequence and draws a fresh random value.
 */
using System;
using Shared;

namespace CyveTor.Storage
{
	public class RandomSequence
	{
		private static readonly ThreadSafeRandom _random = new ThreadSafeRandom();

		public static readonly RandomSequence Zero = new RandomSequence(0, 0);

		internal RandomSequence(int sequence)
			: this(sequence, _random.Next())
		{
		}

		/// <summary>
		/// Used when parsing values from a string.
		/// </summary>
		public RandomSequence(int sequence, int randomValue)
		{
			Sequence = sequence;
			RandomValue = randomValue;
		}

		public int Sequence { get; }

		public int RandomValue { get; }

		public static RandomSequence CreateNew()
		{
			return new RandomSequence(1);
		}

		/// <summary>
		/// Moves to the next sequence with RandomValue 0. For example, (4,123) becomes (5,0).
		/// </summary>
		public RandomSequence NextMin()
		{
			return new RandomSequence(Sequence + 1, 0);
		}

		public RandomSequence WithNewSequence(int newSequence)
		{
			return newSequence == Sequence ? this : new RandomSequence(newSequence, RandomValue);
		}

		public bool IsEqualOrGreaterThan(RandomSequence other)
		{
			if (other == null)
			{
				throw new ArgumentNullException(nameof(other));
			}

			// A greater Sequence wins, and at equal Sequence only an identical RandomValue counts.
			// So (3,7) against (3,8) is false in both directions.
			return other.Sequence < Sequence || other.Equals(this);
		}

		public override bool Equals(object obj)
		{
			return Equals(obj as RandomSequence);
		}

		protected bool Equals(RandomSequence other)
		{
			return other != null && Sequence == other.Sequence && RandomValue == other.RandomValue;
		}

		public override int GetHashCode()
		{
			return (Sequence * 397) ^ RandomValue.GetHashCode();
		}

		public override string ToString()
		{
			return this.Format();
		}

		public string Format()
		{
			return Format(Sequence, RandomValue);
		}

		public static string Format(int sequence, int randomValue)
		{
			return $"{sequence},{randomValue}";
		}

		public static RandomSequence Parse(string value)
		{
			if (value == null)
			{
				return null;
			}

			var index = value.IndexOf(",", StringComparison.Ordinal);
			// Rejects a missing, leading or trailing comma, so "5," and ",5" fail here, while
			// "5,7" splits at index 1.
			if (index < 1 || index == (value.Length - 1))
			{
				throw new ArgumentException($"Invalid value: {value}", nameof(value));
			}

			if (!int.TryParse(value.Substring(0, index), out var sequence) || sequence < 0)
			{
				throw new ArgumentException($"Invalid value: {value}", nameof(value));
			}

			if (!int.TryParse(value.Substring(index + 1), out var randomValue) || randomValue < 0)
			{
				throw new ArgumentException($"Invalid value: {value}", nameof(value));
			}

			return new RandomSequence(sequence, randomValue);
		}
	}

	public static class RandomSequenceExtensions
	{
		public static RandomSequence Next(this RandomSequence current)
		{
			// A null current starts at Sequence 1. Otherwise the Sequence rises by one and a new
			// random value is drawn.
			return current == null ? RandomSequence.CreateNew() : new RandomSequence(current.Sequence + 1);
		}
	}
}
