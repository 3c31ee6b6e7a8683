/*
 * Lets Test-page components signal each other without direct references: a sender calls an On…
 * method, and it raises the paired internal event to every subscribed handler. Handlers run
 * synchronously on the caller's thread, in subscription order. An exception in one handler reaches
 * the caller and skips the handlers after it. An event with no subscribers is skipped by the
 * null-conditional invoke. Senders and listeners must share one instance for a message to arrive.
 */
namespace SolviTra.Core.DeepManager.Pages.Test;

public class TestManagerMessenger {
    internal delegate void TestAddModelCommandExecutedEventHandler();
    internal event TestAddModelCommandExecutedEventHandler? TestAddModelClicked;
    internal void OnTestAddModelExecuted() {
        TestAddModelClicked?.Invoke();
    }

    internal delegate void TestStartOrPauseCommandExecutedEventHandler();
    internal event TestStartOrPauseCommandExecutedEventHandler? TestStartOrPauseCommandClicked;
    internal void OnTestStartOrPauseCommandExecuted() {
        TestStartOrPauseCommandClicked?.Invoke();
    }

    internal delegate void TestStopCommandExecutedEventHandler();
    internal event TestStopCommandExecutedEventHandler? TestStopCommandClicked;
    internal void OnTestStopCommandExecuted() {
        TestStopCommandClicked?.Invoke();
    }

    /// <summary>
    /// Passes the new testing state through unchanged, so listeners receive exactly what the caller
    /// supplied.
    /// </summary>
    internal delegate void TestStateChangeCommandExecutedEventHandler(Service.TestingService.TestingState testingState);
    internal event TestStateChangeCommandExecutedEventHandler? TestStateChanged;
    internal void OnTestStateChanged(Service.TestingService.TestingState testingState) {
        TestStateChanged?.Invoke(testingState);
    }

    internal delegate void TestPageListChangeEventHandler(NN.Infomation.ImageInfo imageInfo);
    internal event TestPageListChangeEventHandler? TestPageListChanged;
    /// <summary>
    /// The method name differs from the event it raises, TestPageListChanged.
    /// </summary>
    internal void OnTestListChanged(NN.Infomation.ImageInfo imageInfo) {
        TestPageListChanged?.Invoke(imageInfo);
    }

    internal delegate void TestImageTopBarZoomFitEventHandler();
    internal event TestImageTopBarZoomFitEventHandler? TestImageTopBarZoomFitClicked;
    internal void OnTestImageTopBarZoomFitClicked() {
        TestImageTopBarZoomFitClicked?.Invoke();
    }

    internal delegate void TestImageTopBarTestedLabelEventHandler(bool onOff);
    internal event TestImageTopBarTestedLabelEventHandler? TestImageTopBarTestedLabelClicked;
    /// <summary>
    /// Carries the requested on or off state rather than toggling, so listeners need not track the
    /// previous value.
    /// </summary>
    internal void OnTestImageTopBarTestedLabelClicked(bool onOff) {
        TestImageTopBarTestedLabelClicked?.Invoke(onOff);
    }

    internal delegate void TestComStartOrPauseCommandExecutedEventHandler();
    internal event TestComStartOrPauseCommandExecutedEventHandler? TestComStartOrPauseCommandClicked;
    /// <summary>
    /// This event is kept apart from TestStartOrPauseCommandClicked, so handlers of one never
    /// receive the other.
    /// </summary>
    internal void OnTestComStartOrPauseCommandExecuted() {
        TestComStartOrPauseCommandClicked?.Invoke();
    }

    internal delegate void TestComStopCommandExecutedEventHandler();
    internal event TestComStopCommandExecutedEventHandler? TestComStopCommandClicked;
    internal void OnTestComStopCommandExecuted() {
        TestComStopCommandClicked?.Invoke();
    }
}
