/*
 * Acts as an event hub for the dataset page: each internal event is paired with an On... method,
 * so code holding this instance can raise a notification and whoever subscribed to that same
 * instance reacts. Every raise uses the null-conditional Invoke, so an event with no subscribers
 * does nothing. Payloads are a label, image or class info, a list of label nodes, a channel type,
 * an on/off flag, or nothing. Handlers run synchronously on the raising thread, in the order they
 * were subscribed.
 */
using System.Collections.Generic;
using SolviTra.Core.NN.Infomation;
using SolviTra.Core.NN.Nets;
using SolviTra.Core.NN.Structure.VisualTreeStructures;

namespace SolviTra.Core.DeepManager.Pages.DataSet.Controls {
	public class DataSetManagerMessenger {
		internal event DataSetModelOpenCommandExecutedEventHandler DataSetModelOpenClicked;
		/// <summary>
		/// Carries no payload, so the event only signals that the open command ran.
		/// </summary>
		internal void OnModelOpenExecuted() {
			this.DataSetModelOpenClicked?.Invoke();
		}

		/// <summary>
		/// Distinct from DataSetLabelInfomationViewLabelChanged below even though both carry a
		/// LabelInfo: subscribing to one does not deliver the other.
		/// </summary>
		internal event DataSetPageLabelViewChangeEventHandler DataSetPageLabelViewChanged;
		internal void OnDataSetPageLabelViewChanged(LabelInfo labelInfo) {
			this.DataSetPageLabelViewChanged?.Invoke(labelInfo);
		}

		internal event DataSetPageListChangeEventHandler DataSetPageListChanged;
		internal void OnDataSetPageListChanged(ImageInfo imageInfo) {
			this.DataSetPageListChanged?.Invoke(imageInfo);
		}

		internal event DataSetPageImageClassChangeEventHandler DataSetPageImageClassChanged;
		internal void OnDataSetPageImageClassChanged(ClassInfo classInfo) {
			this.DataSetPageImageClassChanged?.Invoke(classInfo);
		}

		internal event DataSetPageGroupChangeEventHandler DataSetPageGroupChanged;
		internal void OnDataSetPageGroupChanged() {
			this.DataSetPageGroupChanged?.Invoke();
		}

		/// <summary>
		/// The bool is the toggle's new state, so listeners can set their mode from it directly
		/// rather than flipping a stored value.
		/// </summary>
		internal event DataSetImageTopBarHisEqualizationEventHandler DataSetImageTopBarHisEqualizationClicked;
		internal void OnDataSetImageTopBarHisEqualizationClicked(bool onOff) {
			this.DataSetImageTopBarHisEqualizationClicked?.Invoke(onOff);
		}

		internal event DataSetImageTopBarHsvEventHandler DataSetImageTopBarHsvClicked;
		internal void OnDataSetImageTopBarHsvClicked(bool onOff) {
			this.DataSetImageTopBarHsvClicked?.Invoke(onOff);
		}

		
        /// <summary>
        /// Unlike the neighbouring top-bar events there is no flag, because fitting the zoom is a
        /// one-shot action, not a toggle.
        /// </summary>
        internal event DataSetImageTopBarZoomFitEventHandler DataSetImageTopBarZoomFitClicked;
        internal void OnDataSetImageTopBarZoomFitClicked() {
            this.DataSetImageTopBarZoomFitClicked?.Invoke();
        }

		internal event DataSetImageTopBarRoiSettingEventHandler DataSetImageTopBarRoiSettingClicked;
		internal void OnDataSetImageTopBarRoiSettingClicked(bool onOff) {
			this.DataSetImageTopBarRoiSettingClicked?.Invoke(onOff);
		}
        
		internal event DataSetImageTopBarRectEventHandler DataSetImageTopBarRectClicked;
		internal void OnDataSetImageTopBarRectClicked(bool onOff) {
			this.DataSetImageTopBarRectClicked?.Invoke(onOff);
		}

		internal event DataSetImageTopBarEllipseEventHandler DataSetImageTopBarEllipseClicked;
		internal void OnDataSetImageTopBarEllipseClicked(bool onOff) {
			this.DataSetImageTopBarEllipseClicked?.Invoke(onOff);
		}

		internal event DataSetImageTopBarPolygonEventHandler DataSetImageTopBarPolygonClicked;
		internal void OnDataSetImageTopBarPolygonClicked(bool onOff) {
			this.DataSetImageTopBarPolygonClicked?.Invoke(onOff);
		}

		internal event DataSetImageTopBarTestedLabelEventHandler DataSetImageTopBarTestedLabelClicked;
		internal void OnDataSetPageImageTopBarTestedLabelClicked(bool onOff) {
			this.DataSetImageTopBarTestedLabelClicked?.Invoke(onOff);
		}

		internal event DataSetImageViewLabelClassChangeEventHandler DataSetImageViewLabelClassChanged;
		/// <summary>
		/// The handler receives the raiser's own List instance, so any change either side makes to
		/// it is visible to the other.
		/// </summary>
		internal void OnDataSetImageViewLabelClassChanged(List<LabelNode> labelNodes) {
			this.DataSetImageViewLabelClassChanged?.Invoke(labelNodes);
		}

		/// <summary>
		/// No payload: listeners are told only that a node was created, not which one.
		/// </summary>
		internal event DataSetImageViewNodeCreateEventHandler DataSetImageViewNodeCreated;
		internal void OnDataSetImageViewNodeCreated() {
			this.DataSetImageViewNodeCreated?.Invoke();
		}
		internal event DataSetImageViewColorEventHandler DataSetImageViewColorChanged;
		/// <summary>
		/// Carries the chosen ChannelType for the image view.
		/// </summary>
		internal void OnDataSetImageViewColorChanged(ChannelType channelType) {
			this.DataSetImageViewColorChanged?.Invoke(channelType);
		}
		internal event DataSetImageViewLabelSelectEventHandler DataSetImageViewLabelSelected;
		/// <summary>
		/// Carries the whole current selection as a list rather than a single node.
		/// </summary>
		internal void OnDataSetImageViewLabelSelected(List<LabelNode> labelNodes) {
			this.DataSetImageViewLabelSelected?.Invoke(labelNodes);
		}

		internal event DataSetLabelInfomationViewLabelChangeEventHandler DataSetLabelInfomationViewLabelChanged;
		internal void OnDataSetLabelInfomationViewLabelChanged(LabelInfo labelInfo) {
			this.DataSetLabelInfomationViewLabelChanged?.Invoke(labelInfo);
		}

		/// <summary>
		/// The delegates are nested and internal, like the events, so only code in this assembly
		/// can declare or attach matching handlers.
		/// </summary>
		internal delegate void DataSetModelOpenCommandExecutedEventHandler();
		internal delegate void DataSetPageLabelViewChangeEventHandler(LabelInfo labelInfo);
		internal delegate void DataSetPageListChangeEventHandler(ImageInfo imageInfo);
		internal delegate void DataSetPageImageClassChangeEventHandler(ClassInfo classInfo);
		internal delegate void DataSetPageGroupChangeEventHandler();
		internal delegate void DataSetImageTopBarHisEqualizationEventHandler(bool onOff);
		internal delegate void DataSetImageTopBarHsvEventHandler(bool onOff);
		internal delegate void DataSetImageTopBarZoomFitEventHandler();
		internal delegate void DataSetImageTopBarRoiSettingEventHandler(bool onOff);
		internal delegate void DataSetImageTopBarRectEventHandler(bool onOff);
		internal delegate void DataSetImageTopBarEllipseEventHandler(bool onOff);
		internal delegate void DataSetImageTopBarPolygonEventHandler(bool onOff);
		internal delegate void DataSetImageTopBarTestedLabelEventHandler(bool onOff);
		internal delegate void DataSetImageViewLabelClassChangeEventHandler(List<LabelNode> labelNodes);
		internal delegate void DataSetImageViewNodeCreateEventHandler();
		internal delegate void DataSetImageViewColorEventHandler(ChannelType channelType);
		internal delegate void DataSetImageViewLabelSelectEventHandler(List<LabelNode> labelNodes);
		internal delegate void DataSetLabelInfomationViewLabelChangeEventHandler(LabelInfo labelInfo);
	}
}
