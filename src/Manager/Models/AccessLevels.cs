namespace Manager.Models
{
    /// <summary>
    /// Explicit values keep each level's number fixed if members are reordered or added.
    /// </summary>
    public enum AccessLevels
    {
        UNKNOWN = 0,
        USER = 1,
        ENGINEER = 2,
        ADMIN = 3,
        SERVICE = 4,
        PRODUCTION = 5,
        PRODUCTION_LOCKED = 6
    }

    // https://www.csharpstar.com/csharp-string-formatting-guide/
    public enum DataTypes
    {
        INT = 0,
        STRING = 1,   // \0 term reg
        HEX_STRING = 2,  // string of hex values per byte (newer firmware INT to HEX_STRING)
        MML = 3,      // ddmmyyyy zero padded
        MNEMONIC = 4, // FOURCC
        FLOAT = 5
    }
}
