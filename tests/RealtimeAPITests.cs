using System.Threading;
using System.Threading.Tasks;

using Cyvato.Switchvox;
using Xunit;

namespace Tests
{
    public class RealtimeAPITests
    {
        /// <summary>
        /// The Watch is attached before connect, so events raised while connecting are collected
        /// too.
        /// </summary>
        private static RealtimeAPI connect(string host, string extension, string password, out Watch watch)
        {
            RealtimeAPI api = new RealtimeAPI(host, extension, password);
            watch = new Watch(api);
            api.connect();
            return api;
        }

        /// <summary>
        /// LoggedIn comes once the subscribe request is sent. A call to its own line, dialed on the
        /// same socket, rings only after the server took the subscription, so calls rung later arrive.
        /// </summary>
        private static void assertLoggedIn(RealtimeAPI api, Watch watch, string extension, int seconds = 5)
        {
            // Next passes over events of other types and records them in Seen, so an error raised
            // before LoggedIn appears in the failure message.
            Assert.True(watch.Next<StatusChangeEventArgs>(seconds).status == RealtimeAPI.Status.LoggedIn, "Seen:" + watch.Seen);
            Assert.Equal(RealtimeAPI.Status.LoggedIn, api.status);
            api.dial(extension);
            // Taking the self-call's ringing event here means later assertRinging calls see the
            // test's own call first; this call is never answered or hung up.
            Assert.Equal("ringing", watch.Next<IncomingCallEventArgs>().status);
        }

        private static void assertRinging(Watch watch, string call, string name, string number)
        {
            IncomingCallEventArgs ringing = watch.Next<IncomingCallEventArgs>();
            // Comparing one tuple checks all four fields in a single assertion and shows them all
            // when it fails.
            Assert.Equal((call, "ringing", name, number), (ringing.callKey, ringing.status, ringing.name, ringing.number));
        }

        [Fact]
        public void ConnectLogsIn()
        {
            RealtimeAPI api = connect(Pbx.Host, "103", "cedar103", out Watch watch);

            assertLoggedIn(api, watch, "103");
        }

        [Fact]
        public void RefusedLoginRaisesRT200WithTheServersReasonAndLogsOut()
        {
            RealtimeAPI api = connect(Pbx.Host, "103", "wrong", out Watch watch);

            ErrorEventArgs error = watch.Next<ErrorEventArgs>();
            Assert.Equal(("RT-200", "Invalid extension or password"), (error.code, error.message));
            // The error is followed by a LoggedOut status change, and status then stays LoggedOut.
            Assert.Equal(RealtimeAPI.Status.LoggedOut, watch.Next<StatusChangeEventArgs>().status);
            Assert.Equal(RealtimeAPI.Status.LoggedOut, api.status);
        }

        [Fact]
        public void NoServerRaisesRT100()
        {
            connect("localhost:1", "103", "cedar103", out Watch watch);

            Assert.Equal("RT-100", watch.Next<ErrorEventArgs>().code);
        }

        [Fact]
        public void EmptyHostOpensNothing()
        {
            RealtimeAPI api = connect("", "103", "cedar103", out Watch watch);

            // The status is read as soon as connect returns, with no wait on the Watch.
            Assert.Equal(RealtimeAPI.Status.LoggedOut, api.status);
        }

        [Fact]
        public void IncomingCallIsReportedRingingAnsweredAndHungUp()
        {
            RealtimeAPI api = connect(Pbx.Host, "104", "daisy104", out Watch watch);
            assertLoggedIn(api, watch, "104");

            string call = Pbx.Ring("104", "Alan Turing", "5550104");
            assertRinging(watch, call, "Alan Turing", "5550104");
            Pbx.Answer(call);
            IncomingCallEventArgs answered = watch.Next<IncomingCallEventArgs>();
            Assert.Equal((call, "answered", "Alan Turing", "5550104"), (answered.callKey, answered.status, answered.name, answered.number));
            Pbx.Hangup(call);
            IncomingCallEventArgs hungup = watch.Next<IncomingCallEventArgs>();
            Assert.Equal((call, "hungup"), (hungup.callKey, hungup.status));
        }

        [Fact]
        public void SystemCallsAndCallsNeverSeenRingingAreNotReported()
        {
            RealtimeAPI api = connect(Pbx.Host, "102", "birch102", out Watch watch);
            assertLoggedIn(api, watch, "102");

            // A Phonebook call from 200 and a PBX call from 0 must go unreported, including their
            // answer and hangup. A PBX call from 200 must be reported, so the name PBX by itself
            // does not keep a call out.
            string phonebook = Pbx.Ring("102", "Phonebook", "200");
            Pbx.Answer(phonebook);
            Pbx.Hangup(phonebook);
            Pbx.Hangup(Pbx.Ring("102", "PBX", "0"));
            string pbx = Pbx.Ring("102", "PBX", "200");

            // Events arrive in order, so the first one reported shows that none came before it.
            assertRinging(watch, pbx, "PBX", "200");
        }

        [Fact]
        public void DialRingsTheDialedExtensionWithTheDialersDetails()
        {
            RealtimeAPI dialer = connect(Pbx.Host, "105", "ember105", out Watch dialerWatch);
            RealtimeAPI dialed = connect(Pbx.Host, "106", "fern106", out Watch dialedWatch);
            assertLoggedIn(dialer, dialerWatch, "105");
            assertLoggedIn(dialed, dialedWatch, "106");

            dialer.dial("106");

            IncomingCallEventArgs ringing = dialedWatch.Next<IncomingCallEventArgs>();
            Assert.Equal(("ringing", "Edsger Dijkstra", "105"), (ringing.status, ringing.name, ringing.number));
        }

        [Fact]
        public void ChangeUserOnTheSameHostReopensTheSocketAsTheNewExtension()
        {
            RealtimeAPI api = connect(Pbx.Host, "107", "grove107", out Watch watch);
            assertLoggedIn(api, watch, "107");

            api.changeUser(Pbx.Host, "108", "hazel108");

            // changeUser must first report LoggedOut for extension 107; only then is the login as
            // 108 awaited, with ten seconds instead of the default five.
            Assert.Equal(RealtimeAPI.Status.LoggedOut, watch.Next<StatusChangeEventArgs>().status);
            assertLoggedIn(api, watch, "108", 10);
            string call = Pbx.Ring("108", "Alan Turing", "5550108");
            assertRinging(watch, call, "Alan Turing", "5550108");
        }

        [Fact]
        public void ChangeUserToANewHostLogsInThereAndClosesTheOldSocket()
        {
            RealtimeAPI api = connect(Pbx.Host, "109", "iris109", out Watch watch);
            assertLoggedIn(api, watch, "109");

            api.changeUser(Pbx.OtherHost, "110", "juniper110");

            Assert.Equal(RealtimeAPI.Status.LoggedOut, watch.Next<StatusChangeEventArgs>().status);
            assertLoggedIn(api, watch, "110");
            // If the old socket were still subscribed to 109, this ring would arrive first, and
            // the next assertion would fail because events arrive in order.
            Pbx.Ring("109", "Alan Turing", "5550109");
            string call = Pbx.Ring("110", "Alan Turing", "5550110");
            assertRinging(watch, call, "Alan Turing", "5550110");
        }

        [Fact]
        public void AnObjectLogsInWhileAnotherSendsCommands()
        {
            RealtimeAPI busy = connect(Pbx.Host, "111", "kale111", out Watch busyWatch);
            assertLoggedIn(busy, busyWatch, "111");
            CancellationTokenSource stop = new CancellationTokenSource();
            // The first object keeps sending dial commands while the second connects and logs in.
            // Both must then still receive their own calls.
            Task dialing = Task.Run(() => { while (!stop.IsCancellationRequested) { busy.dial("0"); } });

            RealtimeAPI second = connect(Pbx.Host, "112", "lilac112", out Watch secondWatch);
            try { assertLoggedIn(second, secondWatch, "112"); }
            finally { stop.Cancel(); dialing.Wait(); }

            string busyCall = Pbx.Ring("111", "Alan Turing", "5550111");
            string secondCall = Pbx.Ring("112", "Alan Turing", "5550112");
            assertRinging(busyWatch, busyCall, "Alan Turing", "5550111");
            assertRinging(secondWatch, secondCall, "Alan Turing", "5550112");
        }
    }
}
