/*
 * Lists None and four two-letter Bayer pattern orders.
 */
namespace SolviTra.Core.Image.Enum
{
    public enum BayerType
    {
        None,
        GB,
        BG,
        RG,
        GR
    }
}
