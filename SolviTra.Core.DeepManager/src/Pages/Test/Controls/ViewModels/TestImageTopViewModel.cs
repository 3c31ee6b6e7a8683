/*
 * Holds the test page's image toolbar state. The fit button's command and a shell hotkey both send
 * OnTestImageTopBarZoomFitClicked. The tested-label toggle OnTestedLabel can be changed by the
 * view or by a hotkey. Either way, its own PropertyChanged handler forwards the value to
 * TestManagerMessenger and records it in _beforeTestedLabel.
 */
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using System.ComponentModel;
using System.Windows.Input;
using SolviTra.Core.DeepManager.Core.Infomation;
using SolviTra.Core.DeepManager.Shell.Controls;
using SolviTra.Avalonia.Infrastructure.Common;

namespace SolviTra.Core.DeepManager.Pages.Test.Controls.ViewModels;
public class TestImageTopViewModel : ViewModelBase
{
    public delegate TestImageTopViewModel Factory(TestManagerMessenger testManagerMessenger);

    ShellMessenger ShellMessenger { get; }
    public TestManagerMessenger TestManagerMessenger { get; }
    private ProjectInfo ProjectInfo { get; }

    public ICommand FitImageCommand { get; }

    [Reactive] public bool OnTestedLabel { get; set; } = false;
    bool beforeHistEq = false;
    /// <summary>
    /// Value of OnTestedLabel as last recorded, either by the handler or by the hotkey just before
    /// it toggles.
    /// </summary>
    bool _beforeTestedLabel = false;

    public TestImageTopViewModel(ShellMessenger shellMessenger, TestManagerMessenger testManagerMessenger, ProjectInfo projectInfo)
    {
        ShellMessenger = shellMessenger;
        TestManagerMessenger = testManagerMessenger;
        ProjectInfo = projectInfo;

        // Listening to its own PropertyChanged lets a button change and a hotkey toggle take the
        // same path to the messenger.
        PropertyChanged += TestImageTopViewModel_PropertyChanged;
        ShellMessenger.TestPageHotKeyFitImageClicked += ShellMessenger_TestPageHotKeyFitImageClicked;
        ShellMessenger.TestPageHotKeyTestedLabelClicked += ShellMessenger_TestPageHotKeyTestedLabelClicked;

        FitImageCommand = ReactiveCommand.Create(FitImageCommandAction);
    }

    void TestImageTopViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(OnTestedLabel))
        {
            // When the label overlay turns on, the message is sent only if the value before the
            // change was off. Turning it off always sends the message.
            if (OnTestedLabel && !_beforeTestedLabel)
            {
                TestManagerMessenger.OnTestImageTopBarTestedLabelClicked(OnTestedLabel);
            }
            else if (!OnTestedLabel)
            {
                TestManagerMessenger.OnTestImageTopBarTestedLabelClicked(OnTestedLabel);
            }
            // Kept for button changes too, so a hotkey change followed by a button change is sent.
            _beforeTestedLabel = OnTestedLabel;
        }
    }

    /// <summary>
    /// Traced from off: _beforeTestedLabel becomes false and OnTestedLabel becomes true, so the
    /// handler sees on with a previous off and sends true. From on: _beforeTestedLabel becomes true
    /// and OnTestedLabel becomes false, so the handler sends false.
    /// </summary>
    void ShellMessenger_TestPageHotKeyTestedLabelClicked()
    {
        _beforeTestedLabel = OnTestedLabel;
        OnTestedLabel = !_beforeTestedLabel;
    }

    void ShellMessenger_TestPageHotKeyFitImageClicked()
    {
        TestManagerMessenger.OnTestImageTopBarZoomFitClicked();
    }

    private void FitImageCommandAction()
    {
        TestManagerMessenger.OnTestImageTopBarZoomFitClicked();
    }
}
