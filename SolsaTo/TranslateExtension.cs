using Microsoft.Maui.Controls.Xaml;
using SolsaTo.DependencyServices;

namespace SolsaTo
{
    /// <summary>
    /// XAML markup {local:Translate KEY}: the string of that key in the current culture.
    /// </summary>
    [ContentProperty(nameof(Text))]
    public class TranslateExtension : IMarkupExtension<string>
    {
        public string Text { get; set; }

        public string ProvideValue(IServiceProvider serviceProvider)
        {
            if (Text == null)
                return string.Empty;

            return DependencyService.Get<ILocalize>().GetString(Text);
        }

        object IMarkupExtension.ProvideValue(IServiceProvider serviceProvider) => ProvideValue(serviceProvider);
    }
}
