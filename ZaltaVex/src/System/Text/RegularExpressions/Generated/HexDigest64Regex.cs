#nullable enable

namespace System.Text.RegularExpressions.Generated
{
    using System;
    using System.Buffers;
    using System.Runtime.CompilerServices;
    using System.Text.RegularExpressions;

    /// <summary>Custom Regex-derived type matching a 64-character lowercase hex digest.</summary>
    [System.CodeDom.Compiler.GeneratedCode("System.Text.RegularExpressions.Generator", "8.0.14.36720")]
    internal sealed class HexDigest64Regex : Regex
    {
        /// <summary>Cached, thread-safe singleton instance.</summary>
        internal static readonly HexDigest64Regex Instance = new();

        /// <summary>Initializes the instance.</summary>
        private HexDigest64Regex()
        {
            pattern = "^[0-9a-f]{64}$";
            roptions = RegexOptions.None;
            ValidateMatchTimeout(RegexDefaults.s_defaultTimeout);
            internalMatchTimeout = RegexDefaults.s_defaultTimeout;

            factory = new RunnerFactory();
            capsize = 1;
        }

        /// <summary>Provides a factory for creating <see cref="RegexRunner"/> instances to be used by methods on <see cref="Regex"/>.</summary>
        private sealed class RunnerFactory : RegexRunnerFactory
        {
            /// <summary>Creates an instance of a <see cref="RegexRunner"/> used by methods on <see cref="Regex"/>.</summary>
            protected override RegexRunner CreateInstance() => new Runner();

            /// <summary>Provides the runner that contains the custom logic implementing the provided regular expression.</summary>
            private sealed class Runner : RegexRunner
            {
                /// <summary>Scan the <paramref name="inputSpan"/> starting from base.runtextstart for the next match.</summary>
                /// <param name="inputSpan">The text being scanned by the regular expression.</param>
                protected override void Scan(ReadOnlySpan<char> inputSpan)
                {
                    if (TryFindNextPossibleStartingPosition(inputSpan))
                    {
                        if (!TryMatchAtCurrentPosition(inputSpan))
                        {
                            runtextpos = inputSpan.Length;
                        }
                    }
                }

                /// <summary>Search <paramref name="inputSpan"/> starting from base.runtextpos for the next location a match could possibly start.</summary>
                /// <param name="inputSpan">The text being scanned by the regular expression.</param>
                /// <returns>true if a possible match was found; false if no more matches are possible.</returns>
                private bool TryFindNextPossibleStartingPosition(ReadOnlySpan<char> inputSpan)
                {
                    int pos = runtextpos;
                    if (pos <= inputSpan.Length - 64 &&
                        pos == 0)
                    {
                        return true;
                    }

                    runtextpos = inputSpan.Length;
                    return false;
                }

                /// <summary>Determine whether <paramref name="inputSpan"/> at base.runtextpos is a match for the regular expression.</summary>
                /// <param name="inputSpan">The text being scanned by the regular expression.</param>
                /// <returns>true if the regular expression matches at the current position; otherwise, false.</returns>
                private bool TryMatchAtCurrentPosition(ReadOnlySpan<char> inputSpan)
                {
                    int pos = runtextpos;
                    int matchStart = pos;
                    ReadOnlySpan<char> slice = inputSpan.Slice(pos);

                    // ^
                    if (pos != 0)
                    {
                        return false;
                    }

                    // [0-9a-f]{64}
                    if ((uint)slice.Length < (uint)64)
                    {
                        return false;
                    }

                    if (slice.Slice(0, 64).IndexOfAnyExcept(RegexDefaults.s_asciiHexDigitsLower) >= 0)
                    {
                        return false;
                    }

                    // $
                    if (65 < slice.Length || (64 < slice.Length && slice[64] != '\n'))
                    {
                        return false;
                    }
                    pos += 64;

                    // The input matched.
                    runtextpos = pos;
                    Capture(0, matchStart, pos);
                    return true;
                }
            }
        }
    }

    /// <summary>Shared values used by the generated regular expressions.</summary>
    [System.CodeDom.Compiler.GeneratedCode("System.Text.RegularExpressions.Generator", "8.0.14.36720")]
    internal static class RegexDefaults
    {
        /// <summary>The time-out interval for generated instances.</summary>
        internal static readonly TimeSpan s_defaultTimeout =
            AppContext.GetData("REGEX_DEFAULT_MATCH_TIMEOUT") is TimeSpan valueOfAppContext
               ? valueOfAppContext
               : Regex.InfiniteMatchTimeout;

        /// <summary>Whether generated instances have a non-infinite time-out.</summary>
        internal static readonly bool s_hasTimeout = s_defaultTimeout != Regex.InfiniteMatchTimeout;

        /// <summary>Contains the lowercase hex ASCII digit characters.</summary>
        internal static readonly SearchValues<char> s_asciiHexDigitsLower = SearchValues.Create("0123456789abcdef");
    }
}
