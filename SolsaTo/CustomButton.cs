/*
 * Adds nothing to Button; it only provides a separate type name.
 */
namespace SolsaTo
{
    public class CustomButton : Button
    {
    }
}
