using System.Collections.Concurrent;
using System.Numerics;
using System.Security.Cryptography;

namespace WelbeNo.Core;

public static class AppleSrpGroups
{
    // RFC 5054 2048-bit Diffie-Hellman group, used with generator 2.
    public const string Rfc5054Modulus2048Hex =
        "AC6BDB41324A9A9BF166DE5E1389582FAF72B6651987EE07FC3192943DB56050" +
        "A37329CBB4A099ED8193E0757767A13DD52312AB4B03310DCD7F48A9DA04FD50" +
        "E8083969EDB767B0CF6095179A163AB3661A05FBD5FAAAE82918A9962F0B93B8" +
        "55F97993EC975EEAA80D740ADBF4FF747359D041D5C33EA71D281E446B14773B" +
        "CA97B43A23FB801676BD207A436C6481F1D2B9078717461A5B9D32E688F87748" +
        "544523B524B0D57D5EA77A2775D2ECFA032CFBDBF52FB3786160279004E57AE6" +
        "AF874E7303CE53299CCC041C7BC308D82A5698F3A8D0C38271AE35F8E9DBFBB6" +
        "94B5C803D89F7AE435DE236D525F54759B65E372FCD68EF20FA7111F9E4AFF73";

    public const int Rfc5054Generator2048 = 2;

    // Well-known groups by modulus fingerprint, with their generators.
    private static readonly Dictionary<string, int> Rfc5054 =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["91b71d6b40d439954568d412e883de5186f9381e25aef36e7a4607722f7e15ca"] = 2,
            ["48cf8b092fbce4359d9871abf74f98e25b6163379eaa15cd9087e800c6d1c55c"] = 5,
            ["4ee95187682bcb230ad26a95205f6920e84708f6251b3894329b09ec23919e33"] = 5,
            ["d1bfe6d0925ce7e4da262b62861514a7755e35831e429f343e7b864848657efd"] = 5,
            ["39ab4feab950a3128fb71accb9fc3965d857012e081998a85996e3ea8b3c3bcf"] = 19,
        };

    // Trial division by these small primes screens candidates before
    // Miller-Rabin.
    private static readonly int[] SmallPrimes =
    {
        2, 3, 5, 7, 11, 13, 17, 19, 23, 29, 31, 37, 41, 43, 47, 53, 59, 61, 67, 71,
        73, 79, 83, 89, 97, 101, 103, 107, 109, 113, 127, 131, 137, 139, 149, 151,
        157, 163, 167, 173, 179, 181, 191, 193, 197, 199,
    };

    // Groups this process has already proven safe.
    private static readonly ConcurrentDictionary<string, bool> Verdicts = new();

    private static readonly System.Threading.Lock RememberGate = new();

    public static string Fingerprint(ReadOnlySpan<byte> modulus)
        => Convert.ToHexStringLower(SHA256.HashData(modulus));

    /// <summary>
    /// A Diffie-Hellman group from a receiver's pairing flow is accepted
    /// if it is one of the well-known groups with its generator, or a
    /// group proven to be a safe-prime one (both the modulus and
    /// (n-1)/2 pass Miller-Rabin, and the generator raised to (n-1)/2
    /// is 1 or n-1).
    /// </summary>
    public static bool IsAcceptable(
        ReadOnlySpan<byte> modulus,
        ReadOnlySpan<byte> generator,
        CancellationToken cancellationToken = default)
    {
        // Both values are read as unsigned big-endian, so a leading zero byte does not change the
        // number, though it does change the fingerprint.
        var n = new BigInteger(modulus, isUnsigned: true, isBigEndian: true);
        var g = new BigInteger(generator, isUnsigned: true, isBigEndian: true);

        // A generator that does not fit an int is proven without
        // growing the fingerprint cache per distinct value.
        if (g > int.MaxValue)
        {
            // Oversized generators skip the fingerprint lookup and the cache, so every call pays
            // for the full proof.
            return IsSafePrimeGroup(n, g, cancellationToken);
        }

        var fingerprint = Fingerprint(modulus);
        // A well-known modulus counts only with its listed generator; the same modulus with
        // another generator falls through to the full proof.
        if (Rfc5054.TryGetValue(fingerprint, out var known) && known == (int)g)
        {
            return true;
        }
        var key = fingerprint + ':' + g;
        // A cache hit accepts the group without proving it again, so only groups that passed
        // IsSafePrimeGroup may ever be added.
        if (Verdicts.ContainsKey(key))
        {
            return true;
        }
        if (!IsSafePrimeGroup(n, g, cancellationToken))
        {
            return false;
        }
        // The gate keeps the count check and the add together, so parallel callers cannot push the
        // cache past the cap.
        lock (RememberGate)
        {
            // Bounded: a receiver replaying per-attempt random primes
            // must not grow the cache without limit.
            if (Verdicts.Count < MaximumRememberedGroups)
            {
                Verdicts.TryAdd(key, true);
            }
        }
        return true;
    }

    // Cap on proven groups kept in memory; past it the verdict is still
    // computed, just not remembered.
    public const int MaximumRememberedGroups = 64;

    // Miller-Rabin rounds used to prove candidate-group primality.
    public const int PrimalityRounds = 40;

    internal static bool IsSafePrimeGroup(
        BigInteger n,
        BigInteger g,
        CancellationToken cancellationToken = default)
    {
        // Rejects moduli below 3, even moduli and generators outside [2, n-2]; g = 1 or n-1 would
        // make the order check below pass trivially.
        if (n < 3 || n.IsEven || g < 2 || g > n - 2)
        {
            return false;
        }
        // For a safe prime n = 2q+1 this is q; for example, n = 23 gives q = 11.
        var halfOrder = (n - BigInteger.One) / 2;
        // Cheap single-round screen first, then the full proof.
        if (!IsProbablePrime(halfOrder, rounds: 1, cancellationToken)
            || !IsProbablePrime(n, rounds: 1, cancellationToken))
        {
            return false;
        }
        if (!IsProbablePrime(halfOrder, PrimalityRounds, cancellationToken)
            || !IsProbablePrime(n, PrimalityRounds, cancellationToken))
        {
            return false;
        }
        cancellationToken.ThrowIfCancellationRequested();
        // With n a safe prime, g^q mod n is 1 when g generates the order-q subgroup and n-1 when
        // it generates the whole group; g is accepted in both cases.
        var order = BigInteger.ModPow(g, halfOrder, n);
        return order.IsOne || order == n - BigInteger.One;
    }

    internal static bool IsProbablePrime(BigInteger n, int rounds = PrimalityRounds,
        CancellationToken cancellationToken = default)
    {
        if (n < 2)
        {
            return false;
        }
        // Any n equal to a listed prime is accepted at once, and any n with a listed prime as a
        // factor is rejected without a Miller-Rabin round.
        foreach (var prime in SmallPrimes)
        {
            if (n == prime)
            {
                return true;
            }
            if (n % prime == 0)
            {
                return false;
            }
        }
        // Writes n-1 as d·2^shift with d odd; for example, n = 221 gives d = 55 and shift = 2.
        var d = n - BigInteger.One;
        var shift = 0;
        while (d.IsEven)
        {
            d >>= 1;
            shift++;
        }
        var byteCount = n.GetByteCount(isUnsigned: true);
        for (var round = 0; round < rounds; round++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            BigInteger a;
            do
            {
                // The reduction maps the random value into [2, n-2]; the loop condition rechecks
                // that range.
                a = new BigInteger(RandomNumberGenerator.GetBytes(byteCount), true, true) % (n - 3) + 2;
            }
            while (a < 2 || a > n - 2);
            var x = BigInteger.ModPow(a, d, n);
            if (x.IsOne || x == n - BigInteger.One)
            {
                continue;
            }
            var composite = true;
            // Squares at most shift-1 more times; reaching n-1 on any of them means this base does
            // not witness n as composite.
            for (var i = 1; i < shift; i++)
            {
                x = BigInteger.ModPow(x, 2, n);
                if (x == n - BigInteger.One)
                {
                    composite = false;
                    break;
                }
            }
            if (composite)
            {
                return false;
            }
        }
        return true;
    }
}
