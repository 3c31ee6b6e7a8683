/*
 * Declares a view model with nothing but an empty constructor.
 */
namespace SolviTra.Core.DeepManager.Pages.DataSet.Dialogs.ViewModels {
	public class OpenDataDialogViewModel {
		public OpenDataDialogViewModel() {
		}
	}
}
