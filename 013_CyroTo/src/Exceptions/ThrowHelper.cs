/*
 * Validates strings, throwing a plain Exception that carries the caller's message whenever a rule
 * fails and returning normally otherwise. Integer checks first reject surrounding whitespace, then
 * parse, then compare against bounds that the Intervals enum marks inclusive or exclusive; the
 * combined range check reparses once for each bound. Length checks reject null before measuring,
 * and character checks either whitelist ASCII ranges chosen by Characters flags or blacklist
 * explicit characters. Given a null value, the checks other than the null and length ones fail
 * with a runtime exception instead of the caller's message.
 */
using System;
using System.Linq;
using System.Net;

namespace CyroTo.Exceptions
{
    #region Throw.CheckMethod
    public static class ThrowHelper
    {
        public static void CheckStartWhitespaceChars(string value, string errorMessage)
        {
            // Any leading character that TrimStart removes (Char.IsWhiteSpace, so tabs and
            // newlines too) makes the trimmed copy differ, e.g. " 42" fails and "42" passes.
            if (!value.Equals(value.TrimStart())) throw new Exception(errorMessage);
        }

        public static void CheckEndWhitespaceChars(string value, string errorMessage)
        {
            if (!value.Equals(value.TrimEnd())) throw new Exception(errorMessage);
        }

        public static void CheckStartEndWhitespaceChars(string value, string errorMessage)
        {
            CheckStartWhitespaceChars(value, errorMessage);
            CheckEndWhitespaceChars(value, errorMessage);
        }
        /// <summary>
        /// The whitespace check comes first because int.TryParse alone would accept " 7 "; signs
        /// still pass, so "-7" returns -7, while an overflow such as "2147483648" or an empty
        /// string throws.
        /// </summary>
        public static int CheckInt32(string value, string errorMessage)
        {
            CheckStartEndWhitespaceChars(value, errorMessage);

            if (!int.TryParse(value, out int nv)) throw new Exception(errorMessage);

            return nv;
        }

        /// <summary>
        /// Closed keeps the bound itself inside the allowed range; Open excludes it.
        /// </summary>
        public enum Intervals
        {
            /// <summary>
            /// 闭区间
            /// </summary>
            Closed,
            /// <summary>
            /// 开区间
            /// </summary>
            Open
        }
        public static void CheckInt32Max(string value, string errorMessage, int max, Intervals maxIntervals = Intervals.Closed)
        {
            var nv = CheckInt32(value, errorMessage);
            // With max 10, "10" passes when Closed and throws when Open; an undefined enum value
            // falls to the default arm and acts as Closed.
            var flag = maxIntervals switch
            {
                Intervals.Closed
                    => nv > max,
                Intervals.Open
                    => nv >= max,
                _
                    => nv > max
            };
            if (flag) throw new Exception(errorMessage);
        }

        public static void CheckInt32Min(string value, string errorMessage, int min, Intervals minIntervals = Intervals.Closed)
        {
            var nv = CheckInt32(value, errorMessage);
            // Mirror of the max check: with min 1, "1" passes when Closed and throws when Open.
            var flag = minIntervals switch
            {
                Intervals.Closed
                    => nv < min,
                Intervals.Open
                    => nv <= min,
                _
                    => nv < min
            };
            if (flag) throw new Exception(errorMessage);
        }

        /// <summary>
        /// Max is tested before min, each parsing value again, and both report the same message, so
        /// the caller cannot tell which bound failed.
        /// </summary>
        public static void CheckInt32(string value, string errorMessage, int min, int max, Intervals minIntervals = Intervals.Closed, Intervals maxIntervals = Intervals.Closed)
        {
            CheckInt32Max(value, errorMessage, max, maxIntervals);
            CheckInt32Min(value, errorMessage, min, minIntervals);
        }

        public static void CheckIpAddress(string value, string errorMessage, bool allowEmpty = false)
        {
            // Only the exact empty string takes this branch; null skips it and fails inside the
            // whitespace check.
            if ("".Equals(value))
                if (allowEmpty)
                    return;
                else
                    throw new Exception(errorMessage);

            CheckStartEndWhitespaceChars(value, errorMessage);

            if (long.TryParse(value, out long _)) throw new Exception(errorMessage);
            if (ulong.TryParse(value, out ulong _)) throw new Exception(errorMessage);

            if (value.Count(i => i.Equals('.')) != 3) throw new Exception(errorMessage);

            if (!IPAddress.TryParse(value, out _)) throw new Exception(errorMessage);
        }

        /// <summary>
        /// Empty string passes here; CheckNullOrEmpty rejects it as well.
        /// </summary>
        public static void CheckNull(string value, string errorMessage)
        {
            if (value == null) throw new Exception(errorMessage);
        }

        public static void CheckNullOrEmpty(string value, string errorMessage)
        {
            if (string.IsNullOrEmpty(value)) throw new Exception(errorMessage);
        }
        /// <summary>
        /// Null is rejected first with the caller's message instead of a NullReferenceException;
        /// the bound is inclusive, so max 8 accepts 8 characters and rejects 9.
        /// </summary>
        public static void CheckLengthMax(string value, string errorMessage, int max)
        {
            CheckNull(value, errorMessage);
            if (value.Length > max) throw new Exception(errorMessage);
        }
        public static void CheckLengthMin(string value, string errorMessage, int min)
        {
            CheckNull(value, errorMessage);
            if (value.Length < min) throw new Exception(errorMessage);
        }
        /// <summary>
        /// Min is checked before max, and both bounds are inclusive: min 2, max 4 accepts "ab" and
        /// "abcd" but not "a" or "abcde".
        /// </summary>
        public static void CheckLength(string value, string errorMessage, int min, int max)
        {
            CheckLengthMin(value, errorMessage, min);
            CheckLengthMax(value, errorMessage, max);
        }

        /// <summary>
        /// Each member is one bit so they combine with |; Letters is itself the union of the two
        /// case flags.
        /// </summary>
        [Flags]
        public enum Characters
        {
            UppercaseLetters = 0b1,
            LowercaseLetters = 0b10,
            /// <summary>
            /// 英文字母
            /// </summary>
            Letters = UppercaseLetters | LowercaseLetters,
            /// <summary>
            /// 数字
            /// </summary>
            Numbers = 0b100,
            /// <summary>
            /// 下划线
            /// </summary>
            Underline = 0b1000,
            /// <summary>
            /// 减号(-)
            /// </summary>
            MinusSign = 0b10000,
            /// <summary>
            /// 小数点(.)
            /// </summary>
            DecimalPoint = 0b100000,
            /// <summary>
            /// 星号(*)
            /// </summary>
            Asterisk = 0b1000000,
            /// <summary>
            /// 感叹号(!)
            /// </summary>
            ExclamationMark = 0b10000000,
            /// <summary>
            /// 艾特(@)
            /// </summary>
            AtSign = 0b100000000,
            /// <summary>
            /// 警号(#)
            /// </summary>
            NumberSign = 0b1000000000
        }

        /// <summary>
        /// 校验字符
        /// </summary>
        /// <param name="value"></param>
        /// <param name="errorMessage"></param>
        /// <param name="characters"></param>
        public static void CheckCharacter(string value, string errorMessage, Characters characters)
        {
            // Each selected flag adds an inclusive ASCII code range, e.g. Letters | Numbers gives
            // (65,90), (97,122) and (48,57), that is A-Z, a-z and 0-9.
            var range = new System.Collections.Generic.List<(int i, int j)>();
            if (characters.HasFlag(Characters.UppercaseLetters))
            {
                range.Add((65, 90));
            }
            if (characters.HasFlag(Characters.LowercaseLetters))
            {
                range.Add((97, 122));
            }
            if (characters.HasFlag(Characters.Numbers))
            {
                range.Add((48, 57));
            }
            if (characters.HasFlag(Characters.Underline))
            {
                range.Add((95, 95));
            }
            if (characters.HasFlag(Characters.MinusSign))
            {
                range.Add((45, 45));
            }
            if (characters.HasFlag(Characters.DecimalPoint))
            {
                range.Add((46, 46));
            }
            if (characters.HasFlag(Characters.Asterisk))
            {
                range.Add((42, 42));
            }
            if (characters.HasFlag(Characters.ExclamationMark))
            {
                range.Add((33, 33));
            }
            if (characters.HasFlag(Characters.AtSign))
            {
                range.Add((64, 64));
            }
            if (characters.HasFlag(Characters.NumberSign))
            {
                range.Add((35, 35));
            }
            // Every UTF-16 code unit must lie in some range, so any non-ASCII character fails
            // whatever flags are set; an empty value passes, and a non-empty one fails when no
            // flag selected a range.
            var seed = value.Select(i => (int)i).ToArray();
            foreach (var i in seed)
            {
                bool exist = false;
                foreach (var j in range)
                {
                    // Bounds are inclusive on both ends; the first matching range ends the search
                    // for that character.
                    if (i <= j.j && i >= j.i)
                    {
                        exist = true;
                        break;
                    }
                    else
                    {
                        exist = false;
                    }
                }
                if (!exist) throw new Exception(errorMessage);
            }
        }

        /// <summary>
        /// Blacklist form: fails if any listed character occurs anywhere in value; with no
        /// characters passed it never throws.
        /// </summary>
        public static void CheckCharacter(string value, string errorMessage, params char[] invailds)
        {
            if (value.IndexOfAny(invailds) > -1) throw new Exception(errorMessage);
        }
    }
    #endregion
}
