/*
 * Holds the home manager view model and the shell messenger it is given, exposing neither and
 * adding no behaviour of its own.
 */
using SolviTra.Avalonia.Infrastructure.Common;
using SolviTra.Avalonia.Infrastructure.Common.Inputs;
using SolviTra.Avalonia.Infrastructure.Common.ViewModelEventArgs;
using SolviTra.Core.DeepManager.Core;
using SolviTra.Core.DeepManager.Core.Infomation;
using SolviTra.Core.DeepManager.Shell.Controls;
using SolviTra.Core.NN.Data;
using SolviTra.Core.NN.Nets;

namespace SolviTra.Core.DeepManager.Pages.Home.Controls.ViewModels {
	public class HomePageViewModel : ViewModelBase{
		private IHomeManagerViewModel HomeManagerViewModel { get; }
		private ShellMessenger ShellMessenger { get; }
	    /// <summary>
	    /// Both arguments are stored as given, with no null check.
	    /// </summary>
	    public HomePageViewModel(
	        IHomeManagerViewModel homeManagerViewModel,
	        ShellMessenger shellMessenger) {
	        this.HomeManagerViewModel = homeManagerViewModel;
	        ShellMessenger = shellMessenger;
	    }
	}
}
