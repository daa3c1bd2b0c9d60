/*
 * Typed constants for fields of the Windows WinVerifyTrust WINTRUST_DATA structure. Each member's
 * numeric value equals the matching WTD_ constant, so a value can be cast straight into the native
 * struct.
 */
namespace Security.WinTrust
{
    internal enum WinTrustDataChoice : uint
    {
        File = 1,
        Catalog = 2,
        Blob = 3,
        Signer = 4,
        Certificate = 5
    }

    internal enum WinTrustDataRevocationChecks : uint
    {
        None = 0,
        WholeChain = 1
    }

    internal enum WinTrustDataStateAction : uint
    {
        /// <summary>
        /// Verify opens trust state that a later Close on the same data releases.
        /// </summary>
        Ignore = 0,
        Verify = 1,
        Close = 2,
        AutoCache = 3,
        AutoCacheFlush = 4
    }

    internal enum WinTrustDataUIChoice : uint
    {
        All = 1,
        None = 2,
        NoBad = 3,
        NoGood = 4
    }

    internal enum WinTrustDataUIContext : uint
    {
        Execute = 0,
        Install = 1
    }
}
