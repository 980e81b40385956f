/*
 * Hash choices bracketed by MinHash and MaxHash sentinels that configuration validation excludes.
 */
namespace Intel.Services.Security.Helpers
{
    public enum HashAlgorithmType : int
    {
        MinHash,

        SHA256,

        SHA384,

        SHA512,

        MaxHash
    }
}
