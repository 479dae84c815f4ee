using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using Brarovo.Front.Api;
using Brarovo.Front.Api.CloudApi.Client;
using Brarovo.Front.Api.TimeRecorderTd10Plugin;
using Brarovo.Front.Api.TimeRecorderTd10Plugin.Dtos;
using FrontHost;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Td10Tests
{
    public class CloudTests
    {
        private const string ReadPunches = "4";

        private static string[] CloudTurnouts(TestEnvironment env)
        {
            var file = Path.Combine(env.RunDir, "cloud.json");
            // A missing cloud.json counts as nothing sent. Each entry becomes its id, card and
            // state name, e.g. 1 101 INOUT.
            return File.Exists(file) ? JArray.Parse(File.ReadAllText(file)).Select(t => $"{t["id"]} {t["card_id"]} {(EnumStampIndexState)(int)t["state"]}").ToArray() : new string[0];
        }

        /// <summary>
        /// Polls every 20 ms for up to 15 seconds, then asserts the condition once more, so a
        /// condition that never holds fails instead of hanging.
        /// </summary>
        private static void WaitFor(Func<bool> condition)
        {
            var watch = Stopwatch.StartNew();
            while (!condition() && watch.Elapsed < TimeSpan.FromSeconds(15))
                Thread.Sleep(20);
            Assert.True(condition());
        }

        private static void Punches(TestEnvironment env)
        {
            Assert.Equal(EnumErrorCodes.Success, env.Device.Punch(101));
            Assert.Equal(EnumErrorCodes.Success, env.Device.Punch(102));
            Assert.Equal(EnumErrorCodes.Success, env.Device.Punch(101));
            Assert.Equal(EnumErrorCodes.Success, env.Device.Punch(103));
            Assert.Equal(EnumErrorCodes.Success, env.Device.Punch(103, isBreak: true));
        }

        /// <summary>The fiscal register opens the cash day on the main terminal.</summary>
        private static string DayOpen(Host host)
        {
            return (string)host.Main.Invoke(21053809, "Brarovo.Front.Api.TimeRecorderTd10Plugin", "FiscalState", "{\"type\":\"open\"}", "FiscalRegister", 0, host.Main.Info.Id);
        }

        /// <summary>
        /// Each stamp's opening and its closing are separate turnouts, so the three stamps from
        /// Punches give five entries, and the still open stamp 2 gives only its IN.
        /// </summary>
        private static readonly string[] SentPunches = { "1 101 IN", "1 101 INOUT", "2 102 IN", "3 103 IN", "3 103 INBREAK" };

        [Fact]
        public void ReadPunchesSendsEachPunchToTheCloudOnce()
        {
            using (var env = new TestEnvironment())
            {
                var host = env.StartHost(ReadPunches, ReadPunches);
                Punches(env);

                TestEnvironment.Press(host.Main, "Time Recorder");
                Assert.Equal(SentPunches, CloudTurnouts(env));
                // A second read must not resend anything, so the cloud list stays exactly as after
                // the first read.
                TestEnvironment.Press(host.Main, "Time Recorder");
                Assert.Equal(SentPunches, CloudTurnouts(env));
            }
        }

        [Fact]
        public void ReadPunchesWaitsForATimerPassThatIsRunning()
        {
            using (var env = new TestEnvironment())
            {
                var host = env.StartHost(ReadPunches);
                Punches(env);
                var plugins = (List<IFrontPlugin>)typeof(Terminal).GetField("plugins", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(host.Main);
                // Reflection reaches the plugin's private lockTimer, so the test can stand in for
                // a running timer pass by holding that lock.
                var timerLock = typeof(TimeRecorderTd10).GetField("lockTimer", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(plugins.OfType<TimeRecorderTd10>().Single());
                var press = new Thread(() => TestEnvironment.Press(host.Main, "Time Recorder"));

                lock (timerLock)
                {
                    press.Start();
                    // While the lock is held, the press must block and nothing may reach the cloud
                    // for two seconds. Once the lock is released, the press finishes and all five
                    // turnouts are sent.
                    Assert.False(SpinWait.SpinUntil(() => CloudTurnouts(env).Any(), 2000));
                }
                press.Join();
                Assert.Equal(SentPunches, CloudTurnouts(env));
            }
        }

        [Fact]
        public void PunchesReadWhileTheCloudIsInactiveAreSentOnceItIsAlive()
        {
            using (var env = new TestEnvironment())
            {
                var host = env.StartHost(ReadPunches, ReadPunches);
                Punches(env);
                host.SetCloudStatus("Inactive");

                TestEnvironment.Press(host.Main, "Time Recorder");
                Assert.Empty(CloudTurnouts(env));
                // With the cloud inactive, the five turnouts are kept in olddata.json. The next
                // read after the cloud is alive sends them and deletes that file.
                Assert.Equal(SentPunches.Length, JArray.Parse(File.ReadAllText(env.PluginData("olddata.json"))).Count);

                host.SetCloudStatus("Alive");
                TestEnvironment.Press(host.Main, "Time Recorder");
                Assert.Equal(SentPunches, CloudTurnouts(env));
                Assert.False(File.Exists(env.PluginData("olddata.json")));
            }
        }

        [Fact]
        public void TimerPassSendsPunchesWithoutAMenuPress()
        {
            using (var env = new TestEnvironment(timerSeconds: 1))
            {
                // No menu choices are given, so only the one-second timer can carry the punches to
                // the cloud.
                env.StartHost();
                Punches(env);

                WaitFor(() => CloudTurnouts(env).SequenceEqual(SentPunches));
            }
        }

        [Fact]
        public void DayOpenKeepsOpenStampsAndWritesTheCloudsOpenShiftsBackToAnEmptyDevice()
        {
            using (var env = new TestEnvironment())
            {
                var host = env.StartHost("5");
                Punches(env);

                Assert.Equal("{}", DayOpen(host));
                Assert.Equal(SentPunches, CloudTurnouts(env));
                // Day open sends all five turnouts but leaves the open stamp 2 on the device and
                // keeps its id in td10storage.json.
                Assert.Equal(new[] { "2 102 IN" }, env.Device.Stamps.Select(s => $"{s.UniqueId} {s.CardId} {s.State}"));
                Assert.Equal(new[] { 2UL }, JArray.Parse(File.ReadAllText(env.PluginData("storage/td10storage.json"))).Select(t => (ulong)t["id"]));

                // Choice 5 empties the device's punches; the next day open writes stamp 2 back
                // from storage. The card is then parsed so it matches 102 by number.
                TestEnvironment.Press(host.Main, "Time Recorder");
                Assert.Empty(env.Device.Stamps);
                DayOpen(host);
                Assert.Equal(new[] { "2 102 IN" }, env.Device.Stamps.Select(s => $"{s.UniqueId} {int.Parse(s.CardId)} {s.State}"));
            }
        }

        [Fact]
        public void DayOpenSkipsACardThatIsNotANumberAndUnlocksTheDevice()
        {
            using (var env = new TestEnvironment())
            {
                var host = env.StartHost();
                Punches(env);
                var odd = new Td10AddPunchRequest(0, EnumStampIndexState.IN, DateTime.Now, null);
                odd.Stamp.CardId = "A7";
                new Uploader(env.Device.Address).SendDirectRequest<Td10AddPunchRequest, Td10Response>(odd);

                Assert.Equal("{}", DayOpen(host));
                Assert.Equal(SentPunches, CloudTurnouts(env));
                Assert.Equal(new[] { "2 102 IN", "4 A7 IN" }, env.Device.Stamps.Select(s => $"{s.UniqueId} {s.CardId} {s.State}"));
                Assert.False(env.Device.Locked);
            }
        }

        [Fact]
        public void LockDeviceStopsPollingAndUnlockDeviceResumesIt()
        {
            using (var env = new TestEnvironment(timerSeconds: 1))
            {
                var host = env.StartHost();
                Func<string, int> count = text => Regex.Matches(File.ReadAllText(host.Main.LogPath), Regex.Escape(text)).Count;
                // Waits until at least one worker pass has started and every started pass has
                // finalized, so no pass is midway when the lock is set.
                WaitFor(() => count("Td10Worker :: started.") > 0 && count("Td10Worker :: started.") == count("Td10Worker :: Monitor finalized."));

                CloudApiClient.CallOperation("LockDevice");
                Assert.True(env.Device.Locked);
                // 2.5 seconds spans at least two timer periods, and the device must still be
                // locked afterwards.
                Thread.Sleep(2500);
                Assert.True(env.Device.Locked);

                CloudApiClient.CallOperation("UnlockDevice");
                Assert.False(env.Device.Locked);
                Assert.Equal(EnumErrorCodes.Success, env.Device.Punch(101));
                WaitFor(() => CloudTurnouts(env).SequenceEqual(new[] { "1 101 IN" }));
            }
        }
    }
}
