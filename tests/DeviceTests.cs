using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Brarovo.Front.Api.TimeRecorderTd10Plugin;
using Brarovo.Front.Api.TimeRecorderTd10Plugin.Dtos;
using Xunit;

namespace Td10Tests
{
    public class DeviceTests
    {
        [Fact]
        public void ReadAllEmployeesAndPunchesPageThroughEveryItemOnce()
        {
            using (var env = new TestEnvironment())
            {
                env.MainTerminalContext();
                var worker = new Worker();
                var cards = new[] { 11, 12, 13, 14, 15 };
                foreach (var card in cards)
                    Assert.True(worker.SetEmployee("Staff " + card, card));
                foreach (var card in cards)
                    Assert.Equal(EnumErrorCodes.Success, env.Device.Punch(card));

                var (employees, employeesError) = worker.ReadAllEmployees();
                var (punches, punchesError) = worker.ReadAllPunches();

                Assert.Null(employeesError);
                Assert.Equal(cards, employees.Select(e => int.Parse(e.CardId)));
                Assert.Null(punchesError);
                // Punches come back in device order, each of the five ids once, and all IN because
                // each card was tapped once.
                Assert.Equal(env.Device.Stamps.Select(s => s.UniqueId), punches.Select(p => p.UniqueId));
                Assert.Equal(cards.Length, punches.Select(p => p.UniqueId).Distinct().Count());
                Assert.All(punches, p => Assert.Equal(EnumStampIndexState.IN, p.State));
            }
        }

        [Fact]
        public void DeviceErrorCodeComesBackWithItsText()
        {
            using (var env = new TestEnvironment())
            {
                var terminal = env.MainTerminalContext();
                var worker = new Worker();

                // Card 404 is not on the device, so the delete fails and the error code with its
                // enum member text goes to the terminal output.
                Assert.False(worker.DeleteEmployee(404, "Nobody"));

                Assert.Contains($"ERROR Time Recorder: Error Code :{(int)EnumErrorCodes.EmployeeNotFound}\nError message : {EnumErrorCodes.EmployeeNotFound.GetEnumMemberValue()}", terminal.Output());

                // With the device gone no reply comes at all, which also gives code 10000.
                env.Device.Dispose();
                Assert.Equal(10000, worker.ReadAllEmployees().Item2.ErrorCode);
            }
        }

        /// <summary>
        /// A server error with a valid body, an empty body, and a body with an unknown element must
        /// each give no response and code 10000.
        /// </summary>
        [Theory]
        [InlineData(500, "<TD10Response><Command>GetDate</Command><Error>0</Error></TD10Response>")]
        [InlineData(200, "")]
        [InlineData(200, "<TD10Response><Command>GetDate</Command><Error>0</Error><Surprise>1</Surprise></TD10Response>")]
        public void BadReplyGivesCode10000(int status, string body)
        {
            // The listener answers only one request, because BeginGetContext is called once.
            var port = TestEnvironment.FreePort();
            using (var env = new TestEnvironment())
            using (var listener = new HttpListener())
            {
                env.MainTerminalContext();
                listener.Prefixes.Add($"http://127.0.0.1:{port}/td10xml/");
                listener.Start();
                listener.BeginGetContext(ar =>
                {
                    var context = listener.EndGetContext(ar);
                    context.Response.StatusCode = status;
                    var bytes = Encoding.UTF8.GetBytes(body);
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    context.Response.Close();
                }, null);
                var uploader = new Uploader(listener.Prefixes.First());

                var (response, error) = uploader.SendDirectRequest<Td10Request, Td10DateResponse>(new Td10Request(EnumTd10Command.GetDate));

                Assert.Null(response);
                Assert.Equal(10000, error.ErrorCode);
            }
        }

        [Fact]
        public void WorkerCommandsChangeTheDeviceState()
        {
            using (var env = new TestEnvironment())
            {
                env.MainTerminalContext();
                var worker = new Worker();

                Assert.True(worker.SetEmployee("Anna", 7));
                Assert.True(worker.SetEmployee("Boris", 8));
                // A second SetEmployee on card 7 replaces the first. Card ids come back three
                // digits wide and ordered by card.
                Assert.True(worker.SetEmployee("Anna Petrova", 7));
                Assert.Equal(new[] { "007 Anna Petrova", "008 Boris" }, env.Device.Employees.Select(e => e.CardId + " " + e.Name));
                Assert.True(worker.DeleteEmployee(8, "Boris"));
                Assert.Equal(new[] { "007" }, env.Device.Employees.Select(e => e.CardId));

                var inTime = new DateTime(2026, 3, 2, 9, 15, 0);
                worker.AddPunch("Anna", 7, EnumStampIndexState.IN, inTime, null);
                var added = env.Device.Stamps.Single();
                Assert.NotEqual(0UL, added.UniqueId);
                Assert.Equal(inTime, added.In.GetDateTime());
                // Passing the stamp's own id replaces that stamp rather than adding another, so a
                // single stamp remains, now INOUT.
                worker.AddPunch("Anna", 7, EnumStampIndexState.INOUT, inTime, inTime.AddHours(8), added.UniqueId);
                var closed = env.Device.Stamps.Single();
                Assert.Equal(EnumStampIndexState.INOUT, closed.State);
                Assert.Equal(inTime.AddHours(8), closed.Out.GetDateTime());
                // After a new IN is added and the first stamp is deleted, only the new open stamp
                // is left.
                worker.AddPunch("Anna", 7, EnumStampIndexState.IN, inTime.AddDays(1), null);
                worker.DeletePunch(added.UniqueId);
                Assert.Equal(EnumStampIndexState.IN, env.Device.Stamps.Single().State);
                // Successful bulk deletes return null.
                Assert.Null(worker.DeleteAllPunches());
                Assert.Empty(env.Device.Stamps);
                Assert.Null(worker.DeleteAllEmployee());
                Assert.Empty(env.Device.Employees);

                var past = new DateTime(2020, 1, 2, 3, 4, 5);
                // The clock is set behind Worker's back, and SetDateTime must bring it back to
                // within five seconds of now.
                new Uploader(env.Device.Address).SendDirectRequest<Td10SetDateRequest, Td10Response>(new Td10SetDateRequest(past));
                Assert.True(Math.Abs((env.Device.Clock - past).TotalMinutes) < 1);
                Assert.Null(worker.SetDateTime());
                Assert.True(Math.Abs((env.Device.Clock - DateTime.Now).TotalSeconds) < 5);
            }
        }
    }
}
