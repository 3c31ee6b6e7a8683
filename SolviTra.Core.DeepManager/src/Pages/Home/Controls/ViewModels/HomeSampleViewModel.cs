/*
 * Exposes one bindable command for the home page's sample panel and keeps the messenger shared by
 * the home panels, which HomeManagerViewModel passes in through the Factory delegate.
 */
using System.Windows.Input;
using ReactiveUI.Fody.Helpers;
using SolviTra.Avalonia.Infrastructure.Common;
using SolviTra.Core.NN.Data;
using SolviTra.Core.NN.Infomation;

namespace SolviTra.Core.DeepManager.Pages.Home.Controls.ViewModels {
    /// <summary>
    /// Provides the sample-project command; its action currently does nothing.
    /// </summary>
    public class HomeSampleViewModel:ViewModelBase {
        /// <summary>
        /// This is the same messenger instance the sibling home panels hold, so it is this panel's
        /// channel to them.
        /// </summary>
        public HomeManagerMessenger HomeManagerMessenger { get;}
        public ICommand SegmentationVOC2012Command { get; }
        public delegate HomeSampleViewModel Factory(HomeManagerMessenger homeManagerMessenger);

        public HomeSampleViewModel(HomeManagerMessenger homeManagerMessenger) {
            this.HomeManagerMessenger = homeManagerMessenger;

            // ReactiveCommand.Create wraps the parameterless action so the view can bind to it as
            // an ICommand.
            SegmentationVOC2012Command = ReactiveUI.ReactiveCommand.Create(SegmentationVOC2012CommandAction);
        }

        private void SegmentationVOC2012CommandAction() {
        }
    }
}
