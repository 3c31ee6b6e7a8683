/*
 * Carries messages between the shell and its pages: one shared object exposes events for page
 * switches, project changes, program and home opening, and per-page hotkey actions, and a matching
 * On method raises each of them. A sender calls an On method, and the handlers subscribed to that
 * event run synchronously on the caller's thread, in subscription order. Because every raise uses
 * the null-conditional invoke, raising with no subscribers does nothing. Senders and listeners
 * must hold the same instance for a message to arrive.
 */
using SolviTra.Core.DeepManager.Core.Infomation;
using SolviTra.Core.NN.Nets;

namespace SolviTra.Core.DeepManager.Shell.Controls;

public class ShellMessenger
{
    internal delegate void PageChangedEventHandler(Page page);

    /// <summary>
    /// Carries which of the three pages in the Page enum became active.
    /// </summary>
    internal event PageChangedEventHandler PageChanged;


    internal delegate void ModelChangeEventHandler(ProjectInfo model);

    /// <summary>
    /// Handlers receive exactly the ProjectInfo reference passed to OnModelChange.
    /// </summary>
    internal event ModelChangeEventHandler ModelChanged;


    internal delegate void ProgramOpenedEventHandler();

    internal event ProgramOpenedEventHandler ProgramOpened;

    internal delegate void HomeOpenEventHandler();

    internal event HomeOpenEventHandler HomeOpen;



    internal delegate void DataSetPageHotKeyNodeEventHandler(NodeShape nodeShape);
    
    internal event DataSetPageHotKeyNodeEventHandler DataSetPageHotKeyNodeClicked;

    internal delegate void DataSetPageHotKeyImageBlueViewEventHandler();
    internal delegate void DataSetPageHotKeyImageGreenViewEventHandler();
    internal delegate void DataSetPageHotKeyImageViewColorChangeEventHandler(ChannelType channelType);
    /// <summary>
    /// Listeners get the ChannelType the data set page hotkey chose for the image view.
    /// </summary>
    internal event DataSetPageHotKeyImageViewColorChangeEventHandler DataSetPageHotKeyImageViewColorChanged;

    internal delegate void DataSetPageHotKeyFitImageEventHandler();
    internal event DataSetPageHotKeyFitImageEventHandler DataSetPageHotKeyFitImageClicked;

    internal delegate void DataSetPageHotKeyTestedLabelEventHandler();
    internal event DataSetPageHotKeyTestedLabelEventHandler DataSetPageHotKeyTestedLabelClicked;

    internal delegate void TestPageHotKeyFitImageEventHandler();
    internal event TestPageHotKeyFitImageEventHandler TestPageHotKeyFitImageClicked;

    internal delegate void TestPageHotKeyTestedLabelEventHandler();
    internal event TestPageHotKeyTestedLabelEventHandler TestPageHotKeyTestedLabelClicked;

    internal enum Page
    {
        DataSet,
        Train,
        Test,
    }

    /// <summary>
    /// If a handler throws, later handlers of the same event do not run, and the exception reaches
    /// whoever called this method.
    /// </summary>
    internal void OnPageChanged(Page page)
    {
        PageChanged?.Invoke(page);
    }

    internal void OnModelChange(ProjectInfo model) 
    {
        ModelChanged?.Invoke(model);
    }

    internal void OnProgramOpened()
    {
        ProgramOpened?.Invoke();
    }

    internal void OnHomeOpen()
    {
        HomeOpen?.Invoke();
    }

    /// <summary>
    /// Invalid is the first member, so default(NodeShape) and an unset field both read as Invalid.
    /// </summary>
    public enum NodeShape
    {
        Invalid,
        Polygon,
        Rect,
        Ellipse
    }

    internal void OnDataSetPageHotKeyNodeClicked(NodeShape nodeShape)
    {
        DataSetPageHotKeyNodeClicked?.Invoke(nodeShape);
    }

    internal void OnDataSetPageHotKeyImageViewColorChanged(ChannelType channelType)
    {
        DataSetPageHotKeyImageViewColorChanged?.Invoke(channelType);
    }

    internal void OnDataSetPageHotKeyFitImageClicked()
    {
        DataSetPageHotKeyFitImageClicked?.Invoke();
    }

    internal void OnDataSetPageHotKeyTestedLabelClicked()
    {
        DataSetPageHotKeyTestedLabelClicked?.Invoke();
    }

    internal void OnTestPageHotKeyFitImageClicked()
    {
        TestPageHotKeyFitImageClicked?.Invoke();
    }

    internal void OnTestPageHotKeyTestedLabelClicked()
    {
        TestPageHotKeyTestedLabelClicked?.Invoke();
    }
}
