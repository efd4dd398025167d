/*
 * Two plain enums: product durations, and EditMode, which MainPage reads from pin edit results.
 */
namespace SolsaTo.Data
{
    public enum ProductType
    {
        OneMonth,
        ThreeMonth,
        Semiannual,
        Annual,
        Custom
    }
}

namespace SolsaTo
{
    public enum EditMode
    {
        New,
        Edit,
        Delete
    }
}
