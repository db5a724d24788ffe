using System;

namespace Cyvitix.Base
{
    public static class FloatingPointUtils
    {
        /// <summary>
        /// Rounds up to the next integer: 2.1 gives 3 and -2.9 gives -2.
        /// </summary>
        public static int DoubleToInt32(double value)
        {
            return (Int32)Math.Ceiling(value);
        }

        /// <summary>
        /// The tolerance is inclusive: a difference exactly equal to precision counts as equal.
        /// </summary>
        public static bool IsEquivalent(double d1, double d2, double precision)
        {
            if (Math.Abs(d1 - d2) <= precision)
                return true;

            return false;
        }

        /// <summary>
        /// Converts inches to whole mils by truncating toward zero, then snaps to a multiple of
        /// iMilsToRound. For example 1.2345 with a step of 5 gives 1234 mils, with a remainder of
        /// 4, so rounding down gives 1.230 and rounding up gives 1.235. A step of zero throws.
        /// </summary>
        public static double RoundToMils(double d, bool bRoundUpNotDown, int iMilsToRound)
        {
            int i1 = (int)(d * 1000.0f);
            // For a negative d the remainder is negative, so subtracting it moves toward zero and
            // "up" then moves further away from zero.
            int val2 = i1 % iMilsToRound;
            // we now have a value that. should be some number of
            // mils and nothing less than mils.
            i1 -= val2; // remove the part less than wantedrounding
            
            if (val2 != 0)
                i1 += bRoundUpNotDown ? iMilsToRound : 0;

            double ret = ((double)i1) / 1000.0;
            return ret;
        }
    }
}
