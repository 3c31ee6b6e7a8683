/*
 * Builds the home page's three child view models and gives them one shared messenger, which this
 * class creates itself. Each child comes from an injected factory that receives that messenger, so
 * recent projects, start actions and samples can signal one another through it.
 */
using SolviTra.Avalonia.Infrastructure.Common;

namespace SolviTra.Core.DeepManager.Pages.Home.Controls.ViewModels {
	public class HomeManagerViewModel : ViewModelBase, IHomeManagerViewModel {
		private HomeManagerMessenger HomeManagerMessenger { get; }
		public HomeRecentProjectViewModel HomeRecentProjectViewModel { get; }
		public HomeStartViewModel HomeStartViewModel { get; }
		public HomeSampleViewModel HomeSampleViewModel { get; }
		public delegate HomeManagerViewModel Factory(HomeManagerMessenger homeManagerMessenger);
		public HomeManagerViewModel(
			HomeRecentProjectViewModel.Factory homeRecentProjectViewModelFactory,
			HomeStartViewModel.Factory homeStartViewModelFactory,
			HomeSampleViewModel.Factory homeSampleViewModelFactory
			) {
			// Created before the children because each factory call below needs it, and all three
			// receive this same instance.
			this.HomeManagerMessenger = new HomeManagerMessenger();

			// common
			this.HomeRecentProjectViewModel = homeRecentProjectViewModelFactory.Invoke(this.HomeManagerMessenger);
			this.HomeStartViewModel = homeStartViewModelFactory.Invoke(this.HomeManagerMessenger);
			this.HomeSampleViewModel = homeSampleViewModelFactory.Invoke(this.HomeManagerMessenger);
		}
	}
}
