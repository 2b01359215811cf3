using Elysium.SolrevioLite.View;
using Elysium.SolrevioLite.ViewModel;

namespace Elysium.SolrevioProc.Model
{
    internal class AboutCommand : SolrevioProcCommand
    {
        public override void Execute(object parameter)
        {
            // The product's About window, closed when its view model asks (OK).
            var viewModel = new AboutViewModel();
            var window = new AboutWindow { DataContext = viewModel };
            viewModel.RequestClose += (e, s) =>
            {
                window.Close();
            };
            window.ShowDialog();
        }
    }
}
