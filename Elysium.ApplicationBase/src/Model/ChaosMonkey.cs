/*
 * Random fault switch that is enabled only when the ELY_CHAOS_MONKEY_ENABLED environment variable
 * is exactly "1" at construction.
 */
using System;

namespace Elysium.ApplicationBase.Model
{
    public class ChaosMonkey
    {
        private readonly Random _random;

        private readonly bool _isEnabled;
        public ChaosMonkey()
        {
            _random = new Random();
            _isEnabled = Environment.GetEnvironmentVariable("ELY_CHAOS_MONKEY_ENABLED") == "1";
        }

        public bool IsEnabled
        {
            get { return _isEnabled; }
        }

        public bool Fired()
        {
            if (!IsEnabled)
            {
                return false;
            }

            // Next(10) yields 0 to 9, and 5 to 9 fire, so about half of all enabled calls return
            // true.
            return _random.Next(10) > 4;
        }
    }
}
