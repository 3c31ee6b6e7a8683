/*
 * Checks several small infrastructure pieces: publishing when a handler unsubscribes during
 * delivery, LogHelper's text sink and its Logged event, a property-change notice from
 * ComparisonCondition, and value equality of TcpIpInfo.
 */
using System.ComponentModel;
using System.Reflection;
using Serilog;
using Serilog.Core;
using SolviTra.Core.Infrastructure;
using SolviTra.Core.Infrastructure.DataStructures;
using SolviTra.Core.Infrastructure.Etc;
using SolviTra.Core.Infrastructure.Logging;
using Xunit;

namespace SolviTra.Tests.Infrastructure;

public class NotificationTests
{
    private sealed class Messenger : MessengerBase { }

    private sealed class Ping : MessengerBase.IMessage { }

    [Fact]
    public void Publish_HandlerUnsubscribingItself_OthersStillRun()
    {
        var messenger = new Messenger();
        var calls = new List<string>();
        MessengerBase.MessageEventHandler<Ping> once = null;
        once = _ => { calls.Add("once"); messenger.Unsubscribe(once); };
        messenger.Subscribe(once);
        messenger.Subscribe<Ping>(_ => calls.Add("always"));

        Assert.True(messenger.Publish(new Ping()));
        Assert.True(messenger.Publish(new Ping()));
        // The first publish reaches both handlers; the second only the one still subscribed.
        Assert.Equal(["once", "always", "always"], calls);
    }

    [Fact]
    public void ViewSink_GivesListenersFormattedText()
    {
        // The sink is a non-public static property, so it is fetched by reflection and fed by a
        // separate logger.
        var sink = (ILogEventSink)typeof(LogHelper).GetProperty("SimpleTextLogEventSink", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
        using var logger = new LoggerConfiguration().WriteTo.Sink(sink).CreateLogger();
        string message = null;
        LogHelper.LoggedEventHandler handler = (logEvent, text) =>
        {
            // Logged is static, so events from other loggers can arrive; only this template's text
            // is kept.
            if (logEvent.MessageTemplate.Text == "Saved {Count} images to {Folder}")
                message = text;
        };

        LogHelper.Logged += handler;
        logger.Information("Saved {Count} images to {Folder}", 3, "out");
        // Unhooked so the static event keeps no handler from this test.
        LogHelper.Logged -= handler;

        // The text carries the level abbreviation before the message, with the property values
        // filled in.
        Assert.Contains("INF] Saved 3 images to out", message);
    }

    [Fact]
    public void ComparisonWayChange_NamesTheProperty()
    {
        var condition = new ComparisonCondition();
        var names = new List<string>();
        ((INotifyPropertyChanged)condition).PropertyChanged += (_, e) => names.Add(e.PropertyName);

        condition.ComparisonWay = ComparisonWay.InRange;

        Assert.Equal([nameof(ComparisonCondition.ComparisonWay)], names);
    }

    [Fact]
    public void TcpIpInfo_EqualValuesAreOneKey()
    {
        var set = new HashSet<TcpIpInfo>
        {
            new() { Name = "Camera", IpAddress = "192.168.0.10", Port = 5000 },
            new() { Name = "Camera", IpAddress = "192.168.0.10", Port = 5000 },
        };

        Assert.Single(set);
    }
}
