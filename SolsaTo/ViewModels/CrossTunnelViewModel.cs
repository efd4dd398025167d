/*
 * A view model that adds no members or setup of its own to BaseViewModel.
 */
namespace SolsaTo.ViewModels
{
    public class CrossTunnelViewModel : BaseViewModel
    {
        public CrossTunnelViewModel()
        {

        }
    }
}
