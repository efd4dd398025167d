/*
 * Adds nothing to ProgressBar; it only provides a separate type name.
 */
namespace SolsaTo
{
    public class CustomProgressBar : ProgressBar
    {
    }
}
