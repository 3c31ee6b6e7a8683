/*
 * One-shot timeout flag built on System.Timers.Timer: Start or Restart arms it, Elapsed sets
 * IsTimeout, and the working thread polls ThrowIfTimeout between steps. Wait and Sleep are static
 * helpers that use no timer.
 */
using System.Diagnostics;
using System.Timers;
using SolviTra.Core.Infrastructure.Logging;
using Timer = System.Timers.Timer;

namespace SolviTra.Core.Infrastructure;

public class TimeoutTimer
{
    private Timer Timer { get; set; }
    public bool IsTimeout { get; private set; }

    public TimeoutTimer()
    {
        this.Timer = new Timer();
        this.Timer.Elapsed += new ElapsedEventHandler(this.Timer_Elapsed);
    }

    private void Timer_Elapsed(object sender, ElapsedEventArgs e)
    {
        this.IsTimeout = true;
    }

    /// <summary>
    /// Only sets the interval and reports it back, after raising anything under 1 ms to 1; nothing
    /// starts here.
    /// </summary>
    public void SetTime(double timeoutMilliSeconds, out double alignedTimeoutMilliSeconds)
    {
        if (timeoutMilliSeconds < 1)
        {
            LogHelper.Warning($"타임 아웃 시간은 최소 1 ms 보다 커야함. 인자 {nameof(timeoutMilliSeconds)}: {timeoutMilliSeconds}");
            timeoutMilliSeconds = 1;
        }

        alignedTimeoutMilliSeconds = timeoutMilliSeconds;
        this.Timer.Interval = timeoutMilliSeconds;
    }

    /// <summary> 타이머 시작. 타임아웃 발생시 IsTimeout이 true으로 된다. </summary>    
    public void Start(int timeoutMilliSeconds)
    {
        this.IsTimeout = false;
        // This interval replaces one set by SetTime, and a value of 0 or less makes the timer
        // throw ArgumentException.
        this.Timer.Interval = timeoutMilliSeconds;
        this.Timer.Start();
        this.Timer.AutoReset = false;
    }

    public void Restart()
    {
        // Clears the flag and counts down the last interval again from the full length.
        this.IsTimeout = false;
        this.Timer.Stop();
        this.Timer.Start();
        this.Timer.AutoReset = false;
    }

    public void Reset()
    {
        this.IsTimeout = false;
        this.Timer.Stop();
    }

    public void Stop()
    {
        this.Timer.Stop();
    }

    /// <summary>
    /// Throws TimeoutException when resetEvent is not set in time; -1 waits without limit.
    /// </summary>
    public static void Wait(int timeoutMilliSeconds, ManualResetEvent resetEvent)
    {
        if (resetEvent.WaitOne(timeoutMilliSeconds) == false)
        {
            throw new TimeoutException();
        }
    }

    public void ThrowIfTimeout()
    {
        if (this.IsTimeout)
        {
            throw new TimeoutException();
        }
    }

    /// <summary> 정밀한 딜레이 시킬때(Delay()). 10ms 이하도 바로 반응함. </summary>
    public static void Sleep(float sleepTime)
    {
        var stopwatch = Stopwatch.StartNew();
        // ElapsedMilliseconds counts whole milliseconds, so a sleepTime of 2.5 spins until 3 ms;
        // Sleep(0) only yields, keeping a core busy.
        while (stopwatch.ElapsedMilliseconds < sleepTime)
        {
            Thread.Sleep(0);
        }
    }
}
