/*
 * Recognised file formats, with INVALID as the default zero value.
 */
namespace ProfilerLib
{
    public enum FileType
    {
        INVALID,
        IMG,
        IMG2,
        PST
    }
}
