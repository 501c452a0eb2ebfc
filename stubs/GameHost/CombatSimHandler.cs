// Stand-in for the game's own class TheBazaar.CombatSimHandler: the game calls SetSpeed when the combat speed is set.
using System;
using System.Globalization;
using System.Runtime.CompilerServices;

namespace TheBazaar
{
    public class CombatSimHandler
    {
        /// <summary>The speed that last reached the game.</summary>
        public float Speed;

        // Not inlined: Mono inlines a small method, and a Harmony patch on it would then have no effect.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetSpeed(float speed)
        {
            Speed = speed;
            Console.WriteLine("[game] combat speed " + speed.ToString(CultureInfo.InvariantCulture));
        }
    }
}
