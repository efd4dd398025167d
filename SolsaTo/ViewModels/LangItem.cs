namespace SolsaTo.ViewModels
{
    /// <summary>
    /// Represents a language entry with localized display name and culture code, supporting property change
    /// notification.
    /// </summary>
    /// <remarks>LangItem is typically used to bind language options in user interfaces that require
    /// localization support. Changes to the Name or LangCode property raise the PropertyChanged event, enabling
    /// automatic UI updates in data-binding scenarios. Instances of this class are suitable for populating language
    /// selection lists and for representing culture information in resource-driven applications.</remarks>
    public class LangItem :ObservableObject
    {
        public LangItem() { }

        public string Name
        {
            get => name;
            set => SetProperty(ref name, value);
        }

        public string LangCode
        {
            get => code;
            set => SetProperty(ref code, value);
        }

        private string name = string.Empty;
        private string code = string.Empty;
    }
}
