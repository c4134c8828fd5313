using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using WeldeRia.WPF.ViewModels.Legal;

namespace WeldeRia.WPF.Views.Legal {
    /// <summary>
    /// Vista de términos; al hacerse visible lleva el foco al texto legal.
    /// </summary>
    public partial class TermsView : UserControl {
        public TermsView() {
            InitializeComponent();

            IsVisibleChanged += (_, e) => {
                if (e.NewValue is true) {
                    // Focus is queued on the dispatcher because the text may not be focusable at
                    // the moment visibility flips.
                    Dispatcher.InvokeAsync(() => Keyboard.Focus(TermsText));
                }
            };
        }
    }
}
