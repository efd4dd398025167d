/*
 * Label that turns taps into events. If OnClicked has a subscriber, every tap goes there and
 * double-click detection is skipped. Otherwise a tap within two seconds of the previous one raises
 * OnDoubleClicked.
 */
using System;

namespace SolsaTo
{
    public class CustomLabel : Label
    {
        DateTime lastclick;
        public event EventHandler OnClicked;
        public event EventHandler OnDoubleClicked;


        public static readonly BindableProperty IsUnderlinedProperty = BindableProperty.Create(nameof(IsUnderlined), typeof(bool), typeof(CustomLabel), false, BindingMode.OneWay, null, null);


        public bool IsUnderlined
        {
            get { return (bool)GetValue(IsUnderlinedProperty); }
            set { SetValue(IsUnderlinedProperty, value); }
        }

        public CustomLabel()
        {
            TapGestureRecognizer tapGesture = new TapGestureRecognizer();
            tapGesture.Tapped += (s, e) => OnClick(s, e);
            GestureRecognizers.Add(tapGesture);

        }

        private void OnClick(object s, EventArgs e)
        {
            if (OnClicked != null)
            {
                OnClicked(s, e);
                return;
            }

            // lastclick starts at DateTime.MinValue, so the first tap can never count as a double
            // click.
            var sinceLastClick = DateTime.Now - lastclick;
            lastclick = DateTime.Now;
            if (sinceLastClick.TotalSeconds < 2)
            {
                if (OnDoubleClicked != null)
                {
                    OnDoubleClicked(s, e);
                }
            }
        }
    }
}
