/*
 * Sets the view model as DataContext, then shows the window modally and returns ShowDialog's
 * result.
 */
namespace caltevia.Common.WPF.MVVM.Dialogs
{
    using System.Windows;

    public static class ModalDialogService
    {
        public static bool? ShowDialog(Window window, object viewModel)
        {
            window.DataContext = viewModel;
            return window.ShowDialog();
        }
    }
}
