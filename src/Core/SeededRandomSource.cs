/*
 * Adapts System.Random to IRandomSource; a fixed seed repeats its sequence, while the
 * parameterless form uses a default seed.
 */
using System;

namespace MimesisPowerUps.Core
{
    public sealed class SeededRandomSource : IRandomSource
    {
        private readonly Random random;

        public SeededRandomSource(int seed) { random = new Random(seed); }
        public SeededRandomSource() { random = new Random(); }
        public int Next(int exclusiveUpperBound) => random.Next(exclusiveUpperBound);
    }
}
