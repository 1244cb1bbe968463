/*
 * Drives BuddyLive against the in-process central server that CentralHost starts. The routes seed
 * a friendship, a message and a friend request. Ticks and drains then walk the live state through
 * a first pulse, opening, sending and answering, and finally a failed pulse. The clock is a
 * closure over a local that the test moves itself, so every schedule assertion can compare exact
 * times.
 */
using Selbevex.Services.Providers.SelbevexCentral;

namespace Selbevex.Tests.Central;

public class BuddyTests
{
    [Fact]
    public async Task Buddies_pulse_open_a_conversation_send_answer_and_back_off()
    {
        using var host = await CentralHost.StartAsync();
        await host.SignInAsync("you");
        host.Routes.Befriend("you", "sam");
        host.Routes.Say("sam", "you", "hi there");
        host.Routes.AskToBefriend("kim", "you");
        var (sam, kim) = (host.Routes.User("sam").ToString(), host.Routes.User("kim").ToString());
        // BuddyLive reads time only through the lambda below, so advancing this local later moves
        // its clock without any real waiting.
        var now = new DateTime(2030, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        var live = new BuddyLive(() => now);
        var arrived = new List<BuddyMessage>();
        live.MessagesArrived += messages => arrived.AddRange(messages);
        var me = host.Central.Account.Id;

        live.Tick(host.Central, me, focused: true);
        // Until polls every 20 ms for up to five seconds and calls Drain before each check, so
        // results of the pulse only count once they have been drained.
        await CentralHost.Until(() => { live.Drain(); return live.HasPulsed; });
        Assert.Equal((sam, 1), (live.Buddies.Single().Id, live.UnreadTotal));
        Assert.Equal(kim, live.Incoming.Single().Id);
        Assert.Equal("hi there", arrived.Single().Body);
        Assert.Equal(now + PulseSchedule.Focused, live.Schedule.Next);

        await live.OpenAsync(sam);
        Assert.Null(await live.SendAsync(sam, "hello"));
        Assert.Null(await live.AnswerAsync(kim, accept: true));
        live.Drain();
        Assert.Equal(["hi there", "hello"], live.Thread(sam).Select(m => m.Body));
        Assert.True(live.IsMine(live.Thread(sam)[1]));
        Assert.Empty(live.Incoming);

        // Answering asks for a pulse at once; it brings the new buddy, and sam's message is read.
        live.Tick(host.Central, me, focused: true);
        await CentralHost.Until(() => { live.Drain(); return live.Buddies.Count == 2; });
        Assert.Equal(0, live.UnreadTotal);
        Assert.Single(arrived);

        // Central stops answering: the next pulse fails and the wait doubles.
        host.Server.Dispose();
        // Stepping forward by exactly the focused interval reaches the scheduled pulse. After that
        // one failure, the next pulse is expected at now plus twice the interval.
        now += PulseSchedule.Focused;
        live.Tick(host.Central, me, focused: true);
        await CentralHost.Until(() => { live.Drain(); return live.LastError is not null; });
        Assert.Equal((1, now + 2 * PulseSchedule.Focused), (live.Schedule.Failures, live.Schedule.Next));
    }
}
