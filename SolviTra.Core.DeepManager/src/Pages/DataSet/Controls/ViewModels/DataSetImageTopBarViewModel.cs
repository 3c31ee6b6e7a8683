/*
 * Holds the toggle state of the dataset image top bar and turns every state change, whether from a
 * bound control or a shell hotkey, into a call on the dataset manager messenger. The constructor
 * subscribes to its own PropertyChanged and to events on both messengers, so the hotkey handlers
 * only flip properties and one PropertyChanged handler does the forwarding. The three
 * shape-drawing flags are kept mutually exclusive, and all three are cleared once the image view
 * reports a created node. Fit-to-image goes straight to the messenger without any stored state.
 */
using ReactiveUI;
using ReactiveUI.Fody.Helpers;

using System.ComponentModel;
using System.Windows.Input;
using System.Reactive;

using SolviTra.Avalonia.Infrastructure.Common;
using SolviTra.Core.DeepManager.Core.Infomation;
using SolviTra.Core.DeepManager.Shell.Controls;
using SolviTra.Core.NN.Nets;

namespace SolviTra.Core.DeepManager.Pages.DataSet.Controls.ViewModels
{
    public class DataSetImageTopBarViewModel : ViewModelBase
    {
        public delegate DataSetImageTopBarViewModel Factory(DataSetManagerMessenger dataSetManagerMessenger);

        public DataSetImageTopBarViewModel(
             ShellMessenger shellMessenger,
             DataSetManagerMessenger dataSetManagerMessenger,
             ProjectInfo projectInfo)
        {
            this.ShellMessenger = shellMessenger;
            this.DataSetManagerMessenger = dataSetManagerMessenger;
            this.ProjectInfo = projectInfo;
            // Hooking its own PropertyChanged means every flag change, from a binding or from the
            // hotkey handlers below, is forwarded by this one method.
            this.PropertyChanged += DataSetImageTopBarViewModel_PropertyChanged;
            FitImageCommand = ReactiveCommand.Create(FitImageCommandAction);

            this.ShellMessenger.DataSetPageHotKeyNodeClicked += ShellMessenger_DataSetPageHotKeyNodeClicked;
            this.ShellMessenger.DataSetPageHotKeyFitImageClicked += ShellMessenger_DataSetPageHotKeyFitImageClicked;
            this.ShellMessenger.DataSetPageHotKeyImageViewColorChanged += ShellMessenger_DataSetPageHotKeyImageViewColorChanged;
            this.ShellMessenger.DataSetPageHotKeyTestedLabelClicked += ShellMessenger_DataSetPageHotKeyTestedLabelClicked;

            this.DataSetManagerMessenger.DataSetImageViewNodeCreated += DataSetManagerMessenger_DataSetImageViewNodeCreated;
        }

        private ShellMessenger ShellMessenger { get; }
        private DataSetManagerMessenger DataSetManagerMessenger { get; }
        private ProjectInfo ProjectInfo { get; }

        public ICommand FitImageCommand { get; }

        [Reactive]
        public bool OnHistEq { get; set; } = false;
        [Reactive]
        public bool OnHsv { get; set; } = false;
        [Reactive]
        public bool OnAddPolygon { get; set; } = false;
        [Reactive]
        public bool OnAddRect { get; set; } = false;
        [Reactive]
        public bool OnAddEllipse { get; set; } = false;
        [Reactive]
        public bool OnRoiSetting { get; set; } = false;
        [Reactive]
        public bool OnTestedLabel { get; set; } = false;

        /// <summary>
        /// Last value the handler saw for each filter flag; _beforeTestedLabel only holds the
        /// pre-toggle value inside the tested-label hotkey handler.
        /// </summary>
        private bool _beforeHistEq = false;
        private bool _beforeHsv = false;
        private bool _beforeTestedLabel = false;

        /// <summary>
        /// Routes by property name; each branch passes the flag's new value to the matching
        /// messenger method.
        /// </summary>
        private void DataSetImageTopBarViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(this.OnHistEq))
            {
                // A true value is forwarded only on a false-to-true step, while false is always
                // forwarded; e.g. with _beforeHistEq false, setting OnHistEq to true sends true
                // and then stores true.
                if (OnHistEq && _beforeHistEq == false)
                {
                    this.DataSetManagerMessenger.OnDataSetImageTopBarHisEqualizationClicked(this.OnHistEq);
                }
                else if (OnHistEq == false)
                {
                    this.DataSetManagerMessenger.OnDataSetImageTopBarHisEqualizationClicked(this.OnHistEq);
                }

                // Storing the value after the messenger call keeps the check above comparing
                // against the previous state.
                _beforeHistEq = OnHistEq;
            }

            else if (e.PropertyName == nameof(this.OnHsv))
            {
                if (OnHsv && _beforeHsv == false)
                {
                    this.DataSetManagerMessenger.OnDataSetImageTopBarHsvClicked(this.OnHsv);
                }
                else if (OnHsv == false)
                {
                    this.DataSetManagerMessenger.OnDataSetImageTopBarHsvClicked(this.OnHsv);
                }

                _beforeHsv = OnHsv;
            }

            else if (e.PropertyName == nameof(this.OnAddPolygon))
            {
                // Turning one shape on sets the other two off. Each of those assignments re-enters
                // this handler and sends false for that shape when its value changes, before this
                // shape's own true is sent.
                if (OnAddPolygon == true)
                {
                    this.OnAddRect = false;
                    this.OnAddEllipse = false;
                }

                this.DataSetManagerMessenger.OnDataSetImageTopBarPolygonClicked(this.OnAddPolygon);
            }
            else if (e.PropertyName == nameof(this.OnAddRect))
            {
                if (OnAddRect == true)
                {
                    this.OnAddPolygon = false;
                    this.OnAddEllipse = false;
                }

                this.DataSetManagerMessenger.OnDataSetImageTopBarRectClicked(this.OnAddRect);
            }
            else if (e.PropertyName == nameof(this.OnAddEllipse))
            {
                if (OnAddEllipse == true)
                {
                    this.OnAddPolygon = false;
                    this.OnAddRect = false;
                }

                this.DataSetManagerMessenger.OnDataSetImageTopBarEllipseClicked(this.OnAddEllipse);
            }
            else if (e.PropertyName == nameof(this.OnRoiSetting))
            {
                // ROI and tested-label flags have no exclusivity or previous-value check and
                // forward every change.
                this.DataSetManagerMessenger.OnDataSetImageTopBarRoiSettingClicked(this.OnRoiSetting);
            }
            else if (e.PropertyName == nameof(this.OnTestedLabel))
            {
                this.DataSetManagerMessenger.OnDataSetPageImageTopBarTestedLabelClicked(this.OnTestedLabel);
            }
        }

        /// <summary>
        /// Runs through FitImageCommand; the fit-image hotkey handler below sends the same message.
        /// </summary>
        private void FitImageCommandAction()
        {
            this.DataSetManagerMessenger.OnDataSetImageTopBarZoomFitClicked();
        }

        private void ShellMessenger_DataSetPageHotKeyFitImageClicked()
        {
            this.DataSetManagerMessenger.OnDataSetImageTopBarZoomFitClicked();
        }

        private void ShellMessenger_DataSetPageHotKeyImageViewColorChanged(ChannelType channelType)
        {
            this.DataSetManagerMessenger.OnDataSetImageViewColorChanged(channelType);
        }

        private void ShellMessenger_DataSetPageHotKeyTestedLabelClicked()
        {
            // Flipping OnTestedLabel raises PropertyChanged, so the handler above forwards the new
            // state; this hotkey never calls the messenger directly.
            _beforeTestedLabel = OnTestedLabel;
            OnTestedLabel = !_beforeTestedLabel;
        }

        private void ShellMessenger_DataSetPageHotKeyNodeClicked(ShellMessenger.NodeShape nodeShape)
        {
            // The chosen shape is toggled and the other two are forced off, so pressing the same
            // key twice turns drawing off; a shape not listed leaves all flags unchanged. For
            // Polygon turned on, the handler has already cleared the other two, so the later false
            // assignments find them false.
            switch (nodeShape)
            {
                case ShellMessenger.NodeShape.Polygon:
                    this.OnAddPolygon = !this.OnAddPolygon;
                    this.OnAddRect = false;
                    this.OnAddEllipse = false;
                    break;
                case ShellMessenger.NodeShape.Rect:
                    this.OnAddPolygon = false;
                    this.OnAddRect = !this.OnAddRect;
                    this.OnAddEllipse = false;
                    break;
                case ShellMessenger.NodeShape.Ellipse:
                    this.OnAddPolygon = false;
                    this.OnAddRect = false;
                    this.OnAddEllipse = !this.OnAddEllipse;
                    break;
            }
        }

        /// <summary>
        /// Once the view reports a created node, every drawing mode is switched off, and each flag
        /// that was on sends false through the handler.
        /// </summary>
        private void DataSetManagerMessenger_DataSetImageViewNodeCreated()
        {
            this.OnAddEllipse = false;
            this.OnAddRect = false;
            this.OnAddPolygon = false;
        }
    }
}
