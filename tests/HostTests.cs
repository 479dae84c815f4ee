using System;
using System.IO;
using System.Linq;
using Brarovo.Front.Api.TimeRecorderTd10Plugin;
using Brarovo.Front.Api.TimeRecorderTd10Plugin.Dtos;
using FrontHost;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Td10ExternalRequestResponse;
using Xunit;

namespace Td10Tests
{
    public class HostTests
    {
        /// <summary>
        /// Module id under which TD10Server and TD10Client are reached with Invoke.
        /// </summary>
        private const int ModuleId = 21053809;

        private static void SetDeviceClock(TestEnvironment env, DateTime time)
        {
            new Uploader(env.Device.Address).SendDirectRequest<Td10SetDateRequest, Td10Response>(new Td10SetDateRequest(time));
        }

        private static bool ClockIsNow(TestEnvironment env)
        {
            // Five seconds of leeway covers the time between the sync and this check.
            return Math.Abs((env.Device.Clock - DateTime.Now).TotalSeconds) < 5;
        }

        /// <summary>Anna's card becomes 111, Boris is removed, Vera is renamed, Egor comes with card 104.</summary>
        private static void ChangeUsers(TestEnvironment env)
        {
            var path = Path.Combine(env.RunDir, "users.json");
            var users = JArray.Parse(File.ReadAllText(path));
            users[0]["PublicExternalData"]["BADGE_NUMBER"] = "111";
            // Vera at index 2 is renamed before Boris at index 1 is removed; in the other order,
            // index 2 would no longer be Vera.
            users[2]["Name"] = "Vera S";
            users.RemoveAt(1);
            users.Add(JObject.FromObject(new User { Id = Guid.NewGuid(), Name = "Egor", PublicExternalData = new System.Collections.Generic.Dictionary<string, string> { ["BADGE_NUMBER"] = "104" } }));
            File.WriteAllText(path, users.ToString());
        }

        private static string[] DeviceEmployees(TestEnvironment env)
        {
            return env.Device.Employees.Select(e => e.CardId + " " + e.Name).ToArray();
        }

        [Fact]
        public void StartOnMainTerminalSetsClockSyncsValidBadgesAndStartsTimer()
        {
            using (var env = new TestEnvironment())
            {
                env.MainTerminalContext();
                // The clock is set back to 2020 first, so the check after start shows that start
                // set it.
                SetDeviceClock(env, new DateTime(2020, 1, 1));

                var host = env.StartHost();

                Assert.True(ClockIsNow(env));
                // Only cards 101 to 103 end up on the device, listed by card.
                Assert.Equal(new[] { "101 Anna Petrova", "102 Boris Ivanov", "103 Vera Smirnova" }, DeviceEmployees(env));
                Assert.Contains("Td10Timer :: 'Started'.", File.ReadAllText(host.Main.LogPath));
            }
        }

        [Fact]
        public void StartOnOtherTerminalOffersRefreshOnlyAndTakesNotifications()
        {
            using (var env = new TestEnvironment())
            {
                var host = env.StartHost("");

                TestEnvironment.Press(host.Other, "Time Recorder");
                var reply = host.Other.Invoke(ModuleId, "TD10Client", "NotifyMessage",
                    new NotifyMessageResponse { Message = "hello", MessageType = EnumNotifyMessageType.WARN }, "test", 0, host.Main.Info.Id);

                var output = host.Other.Output();
                // The other terminal's menu offers the user refresh as item 1 and has no time sync
                // item.
                Assert.Contains("  1. Обновить пользователей на устройстве", output);
                Assert.DoesNotContain("  2. Синхронизировать время", output);
                // The client answers OK to the notification and shows it as a warning.
                Assert.Equal("OK", reply);
                Assert.Contains("WARNING Time Recorder: hello", host.Other.Output());
            }
        }

        [Fact]
        public void RefreshUsersOnMainTerminalFollowsTheChangedUsers()
        {
            using (var env = new TestEnvironment())
            {
                var host = env.StartHost("2");
                ChangeUsers(env);

                TestEnvironment.Press(host.Main, "Time Recorder");

                // Boris (102) is gone, Anna moves to 111 and Egor is added with 104, all ordered
                // by card.
                Assert.Equal(new[] { "103 Vera S", "104 Egor", "111 Anna Petrova" }, DeviceEmployees(env));
            }
        }

        [Fact]
        public void RefreshUsersOnOtherTerminalRunsOnMainAndReportsBack()
        {
            using (var env = new TestEnvironment())
            {
                var host = env.StartHost("1");
                ChangeUsers(env);

                TestEnvironment.Press(host.Other, "Time Recorder");

                Assert.Equal(new[] { "103 Vera S", "104 Egor", "111 Anna Petrova" }, DeviceEmployees(env));
                var output = host.Other.Output();
                // The press on the other terminal finds TD10Server on Main and gets each added and
                // deleted user back as a notification.
                Assert.Contains($"NOTIFY Time Recorder: TD10Server найден на терминале 'Main' ({host.Main.Info.Id}).", output);
                Assert.Contains("NOTIFY Time Recorder: Добавлены данные пользователя 'Egor' карта (104).", output);
                Assert.Contains("NOTIFY Time Recorder: Удалены данные пользователя 'Boris Ivanov' карта (102).", output);
            }
        }

        [Fact]
        public void MainMenuDeletesUsersAndPunchesAndSyncsTime()
        {
            using (var env = new TestEnvironment())
            {
                var host = env.StartHost("3", "5", "1");
                env.Device.Punch(101);
                var userStorage = env.PluginData("storage/user_storage.json");
                Assert.True(File.Exists(userStorage));

                TestEnvironment.Press(host.Main, "Time Recorder");
                Assert.Empty(env.Device.Employees);
                // Deleting users also removes user_storage.json.
                Assert.False(File.Exists(userStorage));

                TestEnvironment.Press(host.Main, "Time Recorder");
                Assert.Empty(env.Device.Stamps);

                SetDeviceClock(env, new DateTime(2020, 1, 1));
                TestEnvironment.Press(host.Main, "Time Recorder");
                Assert.True(ClockIsNow(env));
            }
        }

        [Fact]
        public void ExternalRequestAnswersEachCommandAndRefusesBadRequests()
        {
            using (var env = new TestEnvironment())
            {
                var host = env.StartHost();
                // Each request goes to TD10Server on Main with the other terminal as sender, and
                // the JSON reply is parsed.
                Func<string, Td10ExternalResponse> send = json => JsonConvert.DeserializeObject<Td10ExternalResponse>(
                    (string)host.Main.Invoke(ModuleId, "TD10Server", "ExternalRequest", json, "test", 0, host.Other.Info.Id));

                foreach (var command in new[] { EnumExternalCommand.SetDate, EnumExternalCommand.RefreshUsers, EnumExternalCommand.ReadAllPunches,
                             EnumExternalCommand.RemoveAllPunches, EnumExternalCommand.RemoveAllUsers })
                {
                    var request = new Td10ExternalRequest(command);
                    var reply = send(JsonConvert.SerializeObject(request));
                    Assert.Equal("OK", reply.Result);
                    Assert.Equal(request.TransactionId, reply.TransactionId);
                }
                // RemoveAllUsers ran last, so no employees are left.
                Assert.Empty(env.Device.Employees);

                Assert.Equal("ERROR", send("not json").Result);
                // Text that is not JSON and a request without trans_id are refused. An unknown
                // command is refused too but still echoes its trans_id.
                Assert.Equal("ERROR", send("{\"command\":\"SetDate\"}").Result);
                var unknown = send("{\"trans_id\":\"t-1\",\"command\":\"ErrorCommand\"}");
                Assert.Equal("ERROR", unknown.Result);
                Assert.Equal("t-1", unknown.TransactionId);

                env.Device.Dispose();
                // With the device closed, even a well-formed request gives ERROR.
                Assert.Equal("ERROR", send(JsonConvert.SerializeObject(new Td10ExternalRequest(EnumExternalCommand.RemoveAllPunches))).Result);
            }
        }

        [Fact]
        public void TesterButtonOnOtherTerminalSendsTheChosenCommandToMain()
        {
            using (var env = new TestEnvironment())
            {
                var host = env.StartHost("1");
                SetDeviceClock(env, new DateTime(2020, 1, 1));

                // With choice 1, the tester on Other sends its command to Main; the synced clock
                // and the OK popup show it arrived.
                TestEnvironment.Press(host.Other, "Td10Test");

                Assert.True(ClockIsNow(env));
                Assert.Contains(host.Other.Output(), line => line.StartsWith("POPUP Td10Test: {\"result\":\"OK\""));
            }
        }
    }
}
