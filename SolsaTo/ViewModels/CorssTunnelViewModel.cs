namespace SolsaTo.ViewModels
{
    public class CorssTunnelViewModel : BaseViewModel
    {
        public CorssTunnelViewModel()
        {

        }
    }
}
